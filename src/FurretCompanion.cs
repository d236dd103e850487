/*
 * Builds a small animated companion from a binary mesh file and a texture, and attaches it to any
 * EmoteController that starts one chosen emote. The constructor loads the walk-cycle frames, an
 * optional resting pose and the derived settling poses. It then creates the material and installs
 * Harmony postfixes that route emote start and stop through the static active instance. Each
 * controller maps to at most one follower object, which queries MeshAt, SettlingMesh and
 * ClearanceLift. Dispose unpatches the hooks, removes the followers and destroys every mesh, the
 * material and the texture it created.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TooManyEmotes;
using TooManyEmotes.UI;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dancing
{
    internal sealed class FurretCompanion : IDisposable
    {
        internal Mesh PerchMesh { get; private set; }
        /// <summary>
        /// Length of one walk cycle in seconds, read from the file and limited to the range above 0
        /// and below 60.
        /// </summary>
        internal float CycleSeconds { get; private set; }
        private readonly UnlockableEmote emote;
        private readonly Harmony hooks = new Harmony("local.dancing.furret." + Guid.NewGuid());
        /// <summary>
        /// At most one follower per controller; Add in AfterBegin would throw on a second entry, so
        /// AfterBegin calls Remove first.
        /// </summary>
        private readonly Dictionary<EmoteController, FurretFollower> followers =
            new Dictionary<EmoteController, FurretFollower>();
        /// <summary>
        /// Distinct vertex positions per mesh, kept for ClearanceLift because UploadMeshData(true)
        /// makes the mesh data unreadable from script.
        /// </summary>
        private readonly Dictionary<Mesh, Vector3[]> surfacePoints =
            new Dictionary<Mesh, Vector3[]>();
        private Texture2D texture;
        private Material material;
        private Mesh[] frames;
        private Mesh[] settling;
        /// <summary>
        /// Harmony postfixes are static, so they reach the instance through this field; it is set
        /// only after every patch succeeds.
        /// </summary>
        private static FurretCompanion active;

        internal FurretCompanion(UnlockableEmote emote, string directory)
        {
            this.emote = emote;
            try
            {
                LoadFrames(Path.Combine(directory, "furret_walk.mesh"));
                // LoadImage replaces the 2x2 placeholder size with the image's own size.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Furret coat" };
                if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(directory, "furret_walk.png")), true))
                    throw new InvalidDataException("Invalid Furret atlas.");

                // Tries HDRP Lit, then HDRP Unlit, then the built-in Standard shader.
                Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit") ?? Shader.Find("Standard");
                if (shader == null) throw new InvalidOperationException("No compatible Furret material shader.");
                material = new Material(shader) { name = "Furret", color = Color.white };
                // Picks the colour-texture slot that the chosen shader actually has:
                // _BaseColorMap, then _UnlitColorMap, then _MainTex.
                string slot = material.HasProperty("_BaseColorMap") ? "_BaseColorMap" :
                    (material.HasProperty("_UnlitColorMap") ? "_UnlitColorMap" : "_MainTex");
                material.SetTexture(slot, texture);
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.18f);

                HarmonyMethod begin = new HarmonyMethod(typeof(FurretCompanion), nameof(AfterBegin));
                HarmonyMethod end = new HarmonyMethod(typeof(FurretCompanion), nameof(AfterEnd));
                // Both start paths share one postfix, which checks the method's bool result before
                // acting.
                foreach (string method in new[] { "PerformEmote", "SyncWithEmoteController" })
                    hooks.Patch(AccessTools.DeclaredMethod(typeof(EmoteController), method), postfix: begin);
                foreach (string method in new[] { "StopPerformingEmote", "ResetPerformingEmote" })
                    hooks.Patch(AccessTools.DeclaredMethod(typeof(EmoteController), method), postfix: end);
                active = this;
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Reads a 24-byte header (8-byte magic, three int32 values, one float), then 8 bytes of UV
        /// per vertex and 4 bytes per index. Each frame follows with 24 bytes per vertex (position,
        /// then normal). FURMESH2 appends one extra frame that serves as the perch pose.
        /// </summary>
        private void LoadFrames(string path)
        {
            using FileStream file = File.OpenRead(path);
            using BinaryReader reader = new BinaryReader(file);
            string magic = Encoding.ASCII.GetString(reader.ReadBytes(8));
            bool hasPerch = magic == "FURMESH2";
            if (!hasPerch && magic != "FURMESH1")
                throw new InvalidDataException("Unrecognized Furret mesh.");

            int vertexCount = reader.ReadInt32();
            int indexCount = reader.ReadInt32();
            int stepFrames = reader.ReadInt32();
            CycleSeconds = reader.ReadSingle();
            // The exact-length check ties every count to the file size. For example, 1000
            // vertices, 3000 indices, 8 stride frames and a perch need 24 + 8000 + 12000 +
            // 24·1000·9 = 236024 bytes. The negated comparison also rejects a NaN cycle length.
            if (vertexCount < 3 || vertexCount > 200_000 || indexCount < 3 ||
                indexCount > 1_500_000 || indexCount % 3 != 0 || stepFrames < 2 ||
                stepFrames > 256 || !(CycleSeconds > 0) || CycleSeconds >= 60 ||
                file.Length > 128 * 1024 * 1024L ||
                file.Length != 24L + 8L * vertexCount + 4L * indexCount +
                24L * vertexCount * (stepFrames + (hasPerch ? 1 : 0)))
                throw new InvalidDataException("Invalid Furret mesh dimensions.");

            Vector2[] uv = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
                uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            int[] indices = new int[indexCount];
            for (int i = 0; i < indexCount; i++)
            {
                int value = reader.ReadInt32();
                if (value < 0 || value >= vertexCount) throw new InvalidDataException("Invalid Furret triangle.");
                indices[i] = value;
            }
            // These buffers are refilled for every frame, which is why frame 0 is cloned below
            // when a perch frame will follow.
            Vector3[] points = new Vector3[vertexCount], normals = new Vector3[vertexCount];
            Vector3[] firstPoints = null, firstNormals = null;
            frames = new Mesh[stepFrames];
            for (int frame = 0; frame < stepFrames + (hasPerch ? 1 : 0); frame++)
            {
                for (int i = 0; i < vertexCount; i++)
                {
                    points[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }
                if (frame < stepFrames)
                {
                    frames[frame] = MakeMesh("Furret stride " + frame, points, normals, uv, indices);
                    // The perch frame is read last, so the frame-0 copy exists before the settling
                    // blend needs it.
                    if (frame == 0 && hasPerch)
                    {
                        firstPoints = (Vector3[])points.Clone();
                        firstNormals = (Vector3[])normals.Clone();
                    }
                }
                else
                {
                    PerchMesh = MakeMesh("Furret perch", points, normals, uv, indices);
                    // Four in-between poses blend from stride frame 0 toward the perch at
                    // fractions 0.2, 0.4, 0.6 and 0.8.
                    settling = new Mesh[4];
                    Vector3[] settlePoints = new Vector3[vertexCount], settleNormals = new Vector3[vertexCount];
                    for (int step = 0; step < settling.Length; step++)
                    {
                        float fraction = (step + 1f) / (settling.Length + 1f);
                        for (int i = 0; i < vertexCount; i++)
                        {
                            settlePoints[i] = Vector3.Lerp(firstPoints[i], points[i], fraction);
                            // Normalized because a linear blend of two unit normals is shorter
                            // than unit length.
                            settleNormals[i] = Vector3.Lerp(firstNormals[i], normals[i], fraction).normalized;
                        }
                        settling[step] = MakeMesh("Furret settling " + step, settlePoints, settleNormals, uv, indices);
                    }
                }
            }
            // Without a perch frame, PerchMesh aliases the first stride frame and settling stays
            // null.
            if (!hasPerch) PerchMesh = frames[0];
        }

        private Mesh MakeMesh(string name, Vector3[] points, Vector3[] normals, Vector2[] uv, int[] indices)
        {
            Mesh mesh = new Mesh { name = name };
            // More than 65535 vertices cannot be addressed by 16-bit indices.
            if (points.Length > ushort.MaxValue) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = points; mesh.normals = normals; mesh.uv = uv; mesh.triangles = indices;
            surfacePoints.Add(mesh, points.Distinct().ToArray());
            mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>
        /// Treats localNormal as a plane normal in mesh space and originDistance as the mesh
        /// origin's signed distance from that plane. It returns how far to raise the mesh along Y
        /// so that no vertex lies below the plane. The bounding box is tested first, so the vertex
        /// scan runs only when the box crosses the plane. Example: originDistance 0.1, lowest dot
        /// -0.3 and normalY 0.8 give a lift of 0.2 / 0.8 = 0.25.
        /// </summary>
        internal float ClearanceLift(Mesh frame, Vector3 localNormal,
            float originDistance, float normalY)
        {
            Bounds bounds = frame.bounds;
            Vector3 extents = bounds.extents;
            float reach = Mathf.Abs(extents.x * localNormal.x) +
                          Mathf.Abs(extents.y * localNormal.y) +
                          Mathf.Abs(extents.z * localNormal.z);
            if (originDistance + Vector3.Dot(bounds.center, localNormal) >= reach)
                return 0;

            float lowest = float.PositiveInfinity;
            foreach (Vector3 point in surfacePoints[frame])
                lowest = Mathf.Min(lowest, Vector3.Dot(point, localNormal));
            return Mathf.Max(0, -(originDistance + lowest) / normalY);
        }

        internal Mesh MeshAt(float animationSeconds)
        {
            // Example: CycleSeconds 1.2, 8 frames and 2.0 s give a cycle position of 0.667, and
            // 0.667 × 8 = 5.33, which selects frame 5. Min guards against float rounding reaching
            // the array length.
            int index = (int)(Mathf.Repeat(animationSeconds / CycleSeconds, 1f) * frames.Length);
            return frames[Mathf.Min(index, frames.Length - 1)];
        }

        internal Mesh SettlingMesh(float fraction)
        {
            if (settling == null) return PerchMesh;
            // Maps the fraction onto six slots: 0 is stride frame 0, 1 to 4 are the settling poses
            // and 5 is the perch. Example: 0.62 × 5 = 3.1, which rounds to 3 and returns
            // settling[2].
            int index = Mathf.RoundToInt(Mathf.Clamp01(fraction) * (settling.Length + 1));
            if (index == 0) return frames[0];
            return index <= settling.Length ? settling[index - 1] : PerchMesh;
        }

        private static void AfterBegin(EmoteController __instance, bool __result)
        {
            // Acts only when an instance is active, the patched call reported success and the
            // controller is performing the chosen emote.
            if (active == null || !__result || __instance.performingEmote != active.emote) return;
            // Clears any existing follower, since both start hooks can fire for the same
            // controller.
            active.Remove(__instance);

            GameObject furret = new GameObject("Dancing.Furret");
            // Parented with world position kept, so the object moves with the controller.
            furret.transform.SetParent(__instance.transform, true);

            // Controllers flagged simple render on the previewer's layer; all others use layer 6.
            furret.layer = __instance.isSimpleEmoteController ?
                AnimationPreviewer.renderLayer : 6;
            MeshFilter filter = furret.AddComponent<MeshFilter>();
            furret.AddComponent<MeshRenderer>().sharedMaterial = active.material;
            FurretFollower follower = furret.AddComponent<FurretFollower>();
            // Registered before Initialize, so the mapping already exists while the follower sets
            // itself up.
            active.followers.Add(__instance, follower);
            follower.Initialize(active, __instance, filter);
        }

        private static void AfterEnd(EmoteController __instance)
        {
            if (active != null) active.Remove(__instance);
        }

        /// <summary>
        /// Drops the mapping even when the follower object is already destroyed. Before the
        /// deferred Destroy, it deactivates the object to hide it at once and detaches it from the
        /// controller's hierarchy.
        /// </summary>
        internal void Remove(EmoteController controller)
        {
            if (!followers.TryGetValue(controller, out FurretFollower follower)) return;
            followers.Remove(controller);
            if (follower == null) return;
            follower.gameObject.SetActive(false);
            follower.transform.SetParent(null, true);
            UnityEngine.Object.Destroy(follower.gameObject);
        }

        /// <summary>
        /// Removes the entry only if it still points at this follower, so a stale follower cannot
        /// evict a newer one for the same controller.
        /// </summary>
        internal void Forget(EmoteController controller, FurretFollower follower)
        {
            if (followers.TryGetValue(controller, out FurretFollower current) && current == follower)
                followers.Remove(controller);
        }

        /// <summary>
        /// Copes with a partly built instance, because the constructor calls it from its failure
        /// path.
        /// </summary>
        public void Dispose()
        {
            if (active == this) active = null;
            hooks.UnpatchSelf();
            // Takes a snapshot of the keys, because Remove changes the dictionary.
            foreach (EmoteController controller in followers.Keys.ToArray()) Remove(controller);
            if (frames != null) foreach (Mesh mesh in frames) if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (settling != null)
            {
                foreach (Mesh mesh in settling) if (mesh != null) UnityEngine.Object.Destroy(mesh);
                // PerchMesh is destroyed separately only when settling exists; otherwise it is
                // frames[0], which was already destroyed above.
                if (PerchMesh != null) UnityEngine.Object.Destroy(PerchMesh);
            }
            if (material != null) UnityEngine.Object.Destroy(material);
            if (texture != null) UnityEngine.Object.Destroy(texture);
            surfacePoints.Clear();
        }
    }
}
