/*
 * Loads a double-sided, vertex-animated prop and its palette texture from a checked binary file,
 * then hooks the emote controller so that the configured emote starting on a controller creates a
 * follower under it and the emote ending removes it. Each frame the follower places the prop
 * between the left thumb and index fingertips, turns it with the left hand and shows the mesh
 * frame for the current animation time. The static active instance receives the hooks, and Remove
 * and Forget keep the owner dictionary in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using TooManyEmotes;
using UnityEngine;

namespace Dancing;

internal sealed class FlowerJacket : IDisposable
{
    /// <summary>
    /// Harmony calls the static hooks, which act only through the instance last built in full;
    /// Dispose clears it only if it is still this one.
    /// </summary>
    static FlowerJacket active;
    internal readonly UnlockableEmote Emote;
    readonly Harmony hooks = new("local.dancing.flowerjacket." + Guid.NewGuid());
    readonly Dictionary<EmoteController, FlowerJacketFollower> owners = new();
    Mesh[] frames;
    float cycleSeconds;
    Material material;
    Texture2D texture;
    /// <summary>
    /// Torso length and scale of the skeleton prefab; the follower sizes the prop from them so one
    /// file unit spans one torso length of the live skeleton.
    /// </summary>
    internal float TorsoLength;
    internal float ReferenceScale;
    internal Quaternion HandBasis;
    internal Vector3 ThumbTip;
    internal Vector3 IndexTip;

    internal FlowerJacket(UnlockableEmote emote, string directory)
    {
        Emote = emote;
        try
        {
            Load(Path.Combine(directory, "flower_man_battle_idle.jacket"));
            var begin = new HarmonyMethod(typeof(FlowerJacket), nameof(AfterBegin));
            var end = new HarmonyMethod(typeof(FlowerJacket), nameof(BeforeEnd));
            foreach (var name in new[] { "PerformEmote", "SyncWithEmoteController" })
                hooks.Patch(AccessTools.DeclaredMethod(typeof(EmoteController), name), postfix: begin);
            foreach (var name in new[] { "StopPerformingEmote", "ResetPerformingEmote", "OnDisable", "OnDestroy" })
                hooks.Patch(AccessTools.DeclaredMethod(typeof(EmoteController), name), prefix: end);
            active = this;
        }
        catch { Dispose(); throw; }
    }

    void Load(string path)
    {
        using var file = File.OpenRead(path);
        using var r = new BinaryReader(file);
        if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "JACKET01")
            throw new InvalidDataException("Invalid jacket format.");
        int vertices = r.ReadInt32(), triangles = r.ReadInt32(), frameCount = r.ReadInt32(), palette = r.ReadInt32();
        cycleSeconds = r.ReadSingle();
        // The header is 52 bytes (magic, four Int32s, the cycle float, two fingertip vectors),
        // then 3 bytes per colour, 8 per triangle and 12 per vertex per frame; 100 vertices, 50
        // triangles, 4 frames and 2 colours need 52 + 6 + 400 + 4800 = 5258 bytes. The negated
        // cycle test also rejects NaN, and 10000 triangles expand to at most 60000 vertices,
        // within 16-bit indexing.
        if (vertices is < 3 or > 65535 || triangles is < 1 or > 10000 || frameCount is < 2 or > 90 ||
            palette is < 1 or > 255 || cycleSeconds is not (> 0 and <= 60) || (long)triangles * frameCount > 250000 ||
            file.Length != 52 + 3L * palette + 8L * triangles + 12L * vertices * frameCount)
            throw new InvalidDataException("Invalid jacket dimensions.");
        SetBindFrame(ReadVector(r), ReadVector(r));
        var colors = new Color32[palette];
        for (int i = 0; i < palette; i++) colors[i] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), 255);
        CreateMaterial(colors);

        // Each triangle becomes six unshared vertices, itself and its reverse winding, so both
        // sides render with their own normals and swatch.
        int[] faces = new int[triangles * 6];
        Vector2[] uv = new Vector2[faces.Length];
        int[] triangle = new int[faces.Length];
        for (int t = 0; t < triangles; t++)
        {
            int f = t * 6;
            for (int k = 0; k < 3; k++)
            {
                int v = r.ReadUInt16();
                if (v >= vertices) throw new InvalidDataException("Invalid jacket face.");
                // Corners a, b, c fill the six slots as a, b, c, c, b, a.
                faces[f + k] = faces[f + 5 - k] = v;
            }
            for (int side = 0; side < 2; side++)
            {
                int index = r.ReadByte();
                if (index >= palette) throw new InvalidDataException("Invalid jacket swatch.");
                // UV hits a texel centre: with 4 colours, swatch 1 gives u = 1.5 / 4 = 0.375.
                var coord = new Vector2((index + .5f) / palette, .5f);
                for (int k = 0; k < 3; k++)
                {
                    int vertex = f + side * 3 + k;
                    uv[vertex] = coord;
                    triangle[vertex] = vertex;
                }
            }
        }
        frames = new Mesh[frameCount];
        var positions = new Vector3[vertices];
        var pose = new Vector3[faces.Length];
        for (int frame = 0; frame < frameCount; frame++)
        {
            for (int v = 0; v < vertices; v++) positions[v] = ReadVector(r);
            for (int k = 0; k < faces.Length; k++) pose[k] = positions[faces[k]];
            var mesh = frames[frame] = new Mesh { name = "Flower jacket " + frame, vertices = pose, uv = uv, triangles = triangle };
            mesh.RecalculateNormals();
            // Drops the CPU copy, so the meshes can no longer be read from script.
            mesh.UploadMeshData(true);
        }
    }

    static Vector3 ReadVector(BinaryReader reader)
    {
        var value = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        if (!(value.sqrMagnitude < 100)) throw new InvalidDataException("Invalid jacket coordinates.");
        return value;
    }

    /// <summary>
    /// Builds a body frame on the prefab: x across the upper arms, y up the spine with its x part
    /// removed, z their cross product. Storing that frame and the file's fingertip offsets relative
    /// to the hand and finger bind rotations lets the live bones carry them. A missing or
    /// duplicated bone name throws and fails the constructor.
    /// </summary>
    void SetBindFrame(Vector3 thumb, Vector3 index)
    {
        var skeleton = TooManyEmotes.Plugin.humanoidSkeletonPrefab.transform;
        var bones = skeleton.GetComponentsInChildren<Transform>(true).ToDictionary(b => b.name);
        var right = (bones["arm.R_upper"].position - bones["arm.L_upper"].position).normalized;
        var spine = bones["spine.004"].position - bones["spine"].position;
        var forward = Vector3.ProjectOnPlane(spine, right).normalized;
        var armBasis = Quaternion.LookRotation(Vector3.Cross(right, forward), forward);
        TorsoLength = spine.magnitude;
        ReferenceScale = Mathf.Abs(skeleton.lossyScale.x);
        HandBasis = Quaternion.Inverse(bones["hand.L"].rotation) * armBasis;
        ThumbTip = Quaternion.Inverse(bones["finger1.L.001"].rotation) * (armBasis * thumb);
        IndexTip = Quaternion.Inverse(bones["finger2.L.001"].rotation) * (armBasis * index);
    }

    void CreateMaterial(Color32[] colors)
    {
        var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit") ?? Shader.Find("Standard");
        if (!shader) throw new InvalidOperationException("No compatible jacket shader.");
        texture = new Texture2D(colors.Length, 1, TextureFormat.RGBA32, false, false) { name = "Black blazer fabric", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point };
        texture.SetPixels32(colors);
        texture.Apply(false, true);
        material = new Material(shader) { name = "Flower blazer", color = Color.white };
        string slot = material.HasProperty("_BaseColorMap") ? "_BaseColorMap" : material.HasProperty("_UnlitColorMap") ? "_UnlitColorMap" : "_MainTex";
        material.SetTexture(slot, texture);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", .13f);
    }

    internal Mesh FrameAt(float seconds)
    {
        // Example: a 2 s cycle, 20 frames and 5.05 s give fraction 0.525 and frame 10; the clamp
        // covers a fraction rounding up to 1.
        int frame = Mathf.FloorToInt(Mathf.Repeat(seconds / cycleSeconds, 1f) * frames.Length);
        return frames[Mathf.Clamp(frame, 0, frames.Length - 1)];
    }

    static void AfterBegin(EmoteController __instance, bool __result)
    {
        if (active == null || !__result || __instance.performingEmote != active.Emote) return;
        active.Attach(__instance);
    }

    static void BeforeEnd(EmoteController __instance)
    {
        active?.Remove(__instance);
    }

    void Attach(EmoteController owner)
    {
        // Clears any earlier prop first, since both begin hooks can fire for one emote and Add
        // would throw on a duplicate key.
        Remove(owner);
        if (!owner.metarig || !owner.humanoidSkeleton) return;
        var bones = owner.metarig.GetComponentsInChildren<Transform>(true);
        var hand = Array.Find(bones, b => b.name == "hand.L");
        var thumb = Array.Find(bones, b => b.name == "finger1.L.001");
        var index = Array.Find(bones, b => b.name == "finger2.L.001");
        if (!hand || !thumb || !index) return;
        var root = new GameObject("Dancing.FlowerJacket");
        root.transform.SetParent(owner.transform, false);
        root.layer = owner.isSimpleEmoteController ? TooManyEmotes.UI.AnimationPreviewer.renderLayer : 6;
        var filter = root.AddComponent<MeshFilter>();
        var renderer = root.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        var follower = root.AddComponent<FlowerJacketFollower>();
        owners.Add(owner, follower);
        follower.Attach(this, owner, hand, thumb, index, filter);
    }

    internal void Remove(EmoteController owner)
    {
        if (!owners.TryGetValue(owner, out var follower)) return;
        // The entry goes first so the follower's OnDestroy has nothing to forget; deactivating
        // hides the prop now, as Destroy only completes at frame end.
        owners.Remove(owner);
        if (!follower) return;
        follower.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(follower.gameObject);
    }

    internal void Forget(EmoteController owner, FlowerJacketFollower follower)
    {
        // Only an entry still pointing at this follower goes, so a stale follower destroyed after
        // a re-attach leaves the newer one in place.
        if (owners.TryGetValue(owner, out var stored) && stored == follower) owners.Remove(owner);
    }

    public void Dispose()
    {
        if (active == this) active = null;
        hooks.UnpatchSelf();
        // Keys are copied because Remove edits the dictionary; null checks cover a load that
        // failed partway.
        foreach (var owner in owners.Keys.ToArray()) Remove(owner);
        if (frames != null) foreach (var mesh in frames) if (mesh) UnityEngine.Object.Destroy(mesh);
        if (material) UnityEngine.Object.Destroy(material);
        if (texture) UnityEngine.Object.Destroy(texture);
    }
}

[DefaultExecutionOrder(30)]
public sealed class FlowerJacketFollower : MonoBehaviour
{
    FlowerJacket jacket;
    EmoteController owner;
    Transform hand;
    Transform thumb;
    Transform index;
    MeshFilter filter;

    internal void Attach(FlowerJacket jacket, EmoteController owner, Transform hand, Transform thumb, Transform index, MeshFilter filter)
    {
        this.jacket = jacket;
        this.owner = owner;
        this.hand = hand;
        this.thumb = thumb;
        this.index = index;
        this.filter = filter;
        // The root inherits the owner's scale, so dividing it out leaves a world scale of prefab
        // torso length times skeleton-to-prefab scale: torso 0.6, prefab scale 1, and skeleton and
        // owner both at 2 give local 0.6 and world 1.2.
        float actualScale = Mathf.Abs(owner.humanoidSkeleton.lossyScale.x / owner.transform.lossyScale.x);
        transform.localScale = Vector3.one * (jacket.TorsoLength * actualScale / jacket.ReferenceScale);
        Draw();
    }

    void LateUpdate()
    {
        if (!owner)
        {
            Destroy(gameObject);
            return;
        }
        // Ends the hooks missed, such as a changed emote or lost bones, go through the jacket so
        // its entry leaves with this object.
        if (!owner.isActiveAndEnabled || !owner.isPerformingEmote || owner.performingEmote != jacket.Emote ||
            !hand || !thumb || !index)
        {
            jacket.Remove(owner);
            return;
        }
        Draw();
    }

    void Draw()
    {
        float lossy = Mathf.Abs(transform.lossyScale.x);
        // Fingertip offsets scale with the prop and turn with the current finger bones; the prop
        // sits at their midpoint, turned by the hand.
        var thumbTip = thumb.position + thumb.rotation * (lossy * jacket.ThumbTip);
        var indexTip = index.position + index.rotation * (lossy * jacket.IndexTip);
        transform.SetPositionAndRotation((thumbTip + indexTip) * .5f, hand.rotation * jacket.HandBasis);
        var mesh = jacket.FrameAt(owner.currentAnimationTimeNormalized * jacket.Emote.animationClip.length);
        if (filter.sharedMesh != mesh) filter.sharedMesh = mesh;
    }

    void OnDestroy()
    {
        // ReferenceEquals tests for a real null rather than a destroyed owner, so the entry can
        // still be forgotten after the owner is destroyed.
        if (jacket != null && !ReferenceEquals(owner, null)) jacket.Forget(owner, this);
    }
}
