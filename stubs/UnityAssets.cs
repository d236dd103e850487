/*
 * Stand-in for Unity's assets and renderers (Mesh, Material, Shader, Texture2D, MeshFilter,
 * MeshRenderer, AnimationClip, AssetBundle): not Unity's code, written from the calls src/ makes.
 * Nothing is drawn; meshes keep their data, bounds and submeshes, and Shader.Find knows the
 * game's HDRP shaders with their properties.
 *
 * A .dancebundle read by this AssetBundle is plain UTF-8 text: the first line is "dancebundle",
 * then one animation clip a line as "name length kind", where length is in seconds and kind is
 * "humanoid" or "generic"; blank lines and lines starting with # are skipped. LoadFromFile returns
 * null for a file it cannot read or that breaks this format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public sealed class Mesh : Object
    {
        private Vector3[] points = new Vector3[0];
        private readonly List<int[]> submeshes = new() { new int[0] };
        private bool readable = true;

        public IndexFormat indexFormat { get; set; }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public Bounds bounds { get; set; }

        /// <summary>After UploadMeshData(true) the data reads back empty, as in Unity.</summary>
        public Vector3[] vertices
        {
            get => readable ? (Vector3[])points.Clone() : new Vector3[0];
            set
            {
                points = (Vector3[])value.Clone();
                bounds = Bounds.Around(points);
            }
        }

        public int[] triangles
        {
            get => readable ? submeshes.SelectMany(s => s).ToArray() : new int[0];
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count > value)
                    submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value)
                    submeshes.Add(new int[0]);
            }
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (triangles.Any(i => i < 0 || i >= points.Length))
                throw new ArgumentException("Mesh triangles reference out of bounds vertices.");
            submeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds)
                RecalculateBounds();
        }

        public void RecalculateBounds() => bounds = Bounds.Around(points);

        /// <summary>Each vertex gets the normalized sum of the face normals of its triangles.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[points.Length];
            foreach (var submesh in submeshes)
                for (int i = 0; i + 2 < submesh.Length; i += 3)
                {
                    Vector3 a = points[submesh[i]], b = points[submesh[i + 1]], c = points[submesh[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    for (int k = 0; k < 3; k++)
                        sums[submesh[i + k]] += face;
                }
            normals = sums.Select(n => n.normalized).ToArray();
        }

        public void UploadMeshData(bool markNoLongerReadable) => readable &= !markNoLongerReadable;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> installed = new()
        {
            ["HDRP/Lit"] = new Shader("HDRP/Lit", "_BaseColor", "_BaseColorMap", "_Metallic", "_Smoothness"),
            ["HDRP/Unlit"] = new Shader("HDRP/Unlit", "_UnlitColor", "_UnlitColorMap")
        };

        internal readonly string[] properties;

        private Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        /// <summary>The game renders with HDRP, so the built-in Standard shader is not found.</summary>
        public static Shader Find(string name) => installed.TryGetValue(name, out var shader) ? shader : null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values = new();

        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; }

        /// <summary>The shader's main colour: the first colour property it has.</summary>
        public Color color
        {
            get => values.TryGetValue(shader.properties[0], out var value) ? (Color)value : Color.white;
            set => values[shader.properties[0]] = value;
        }

        public bool HasProperty(string name) => Array.IndexOf(shader.properties, name) >= 0;
        public void SetTexture(string name, Texture2D value) => Set(name, value);
        public void SetFloat(string name, float value) => Set(name, value);
        public void SetColor(string name, Color value) => Set(name, value);

        /// <summary>A property the shader lacks is ignored, as in Unity.</summary>
        private void Set(string name, object value)
        {
            if (HasProperty(name))
                values[name] = value;
        }
    }

    public sealed class Texture2D : Object
    {
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        /// <summary>Takes the size of a PNG from its IHDR chunk; other data is refused.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data.Length < 24 || !data.Take(8).SequenceEqual(signature)
                || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
                return false;
            int BigEndian(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            if (BigEndian(16) <= 0 || BigEndian(20) <= 0)
                return false;
            width = BigEndian(16);
            height = BigEndian(20);
            return true;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != width * height)
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available in the source array.");
            pixels = (Color32[])colors.Clone();
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; internal set; }
        public bool isHumanMotion { get; internal set; }
    }

    public sealed class AssetBundle : Object
    {
        private readonly List<Object> assets = new();

        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                var lines = File.ReadAllLines(path).Select(l => l.Trim()).ToList();
                if (lines.Count == 0 || lines[0] != "dancebundle")
                    return null;
                var bundle = new AssetBundle { name = Path.GetFileNameWithoutExtension(path) };
                foreach (var line in lines.Skip(1).Where(l => l.Length > 0 && !l.StartsWith("#")))
                {
                    var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 3 || (parts[2] != "humanoid" && parts[2] != "generic"))
                        return null;
                    bundle.assets.Add(new AnimationClip
                    {
                        name = parts[0],
                        length = float.Parse(parts[1], CultureInfo.InvariantCulture),
                        isHumanMotion = parts[2] == "humanoid"
                    });
                }
                return bundle;
            }
            catch (Exception exception) when (exception is IOException or FormatException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();

        /// <summary>True also destroys every asset loaded from the bundle.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (var asset in assets)
                    Destroy(asset);
            destroyed = true;
        }
    }
}
