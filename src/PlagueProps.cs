/*
 * Loads a top hat and a cane, each a multi-material mesh, with per-frame hat weights, seat and
 * grip poses and fingertip offsets from one checked binary file. Harmony hooks on the emote
 * controller build a root holding both props and a follower when the configured emote starts on a
 * controller, and remove it when the emote ends or the controller is disabled or destroyed. The
 * static active instance, owner dictionary, Remove and Forget follow the jacket's pattern.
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

internal sealed class PlagueProps : IDisposable
{
    static PlagueProps active;
    internal readonly UnlockableEmote Emote;
    readonly Harmony hooks = new("local.dancing.plagueprops." + Guid.NewGuid());
    readonly Dictionary<EmoteController, PlaguePropsFollower> owners = new();
    /// <summary>
    /// Every created material, so Dispose destroys them even if loading stops partway.
    /// </summary>
    readonly List<Material> materials = new();
    readonly Mesh[] meshes = new Mesh[2];
    readonly Material[][] surfaces = new Material[2][];
    /// <summary>
    /// One byte per animation frame, read back as a 0 to 1 weight by HatWeight.
    /// </summary>
    byte[] hatWeights;
    internal float TorsoLength, ReferenceScale;
    internal Pose Seat, LeftGrip, RightGrip;
    internal Vector3 ThumbTip, IndexTip;

    internal PlagueProps(UnlockableEmote emote, string directory)
    {
        Emote = emote;
        try
        {
            Load(Path.Combine(directory, "plague_doctor_dance.props"));
            var begin = new HarmonyMethod(typeof(PlagueProps), nameof(AfterBegin));
            var end = new HarmonyMethod(typeof(PlagueProps), nameof(BeforeEnd));
            foreach (var name in new[] { "PerformEmote", "SyncWithEmoteController" })
                hooks.Patch(AccessTools.DeclaredMethod(typeof(EmoteController), name), postfix: begin);
            foreach (var name in new[] { "StopPerformingEmote", "ResetPerformingEmote", "OnDisable", "OnDestroy" })
                hooks.Patch(AccessTools.DeclaredMethod(typeof(EmoteController), name), prefix: end);
            active = this;
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Accepts 1 to maximum, so zero, negative and oversize counts fail before any allocation.
    /// </summary>
    static int Count(BinaryReader r, int maximum)
    {
        int value = r.ReadInt32();
        if (value < 1 || value > maximum) throw new InvalidDataException("Invalid Plague prop dimensions.");
        return value;
    }

    static Vector3 Vector(BinaryReader r)
    {
        var value = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        // Negated so NaN fails too; normals and colours share this under-8-units bound.
        if (!(value.sqrMagnitude < 64)) throw new InvalidDataException("Invalid Plague prop coordinates.");
        return value;
    }

    /// <summary>
    /// The quaternion is read x, y, z, w and must have squared length within 0.001 of 1; both parts
    /// are then turned from the body frame into the bone's local frame.
    /// </summary>
    static Pose ReadBind(BinaryReader r, Quaternion bodyBasisInBone)
    {
        var position = Vector(r);
        var rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        if (!(Mathf.Abs(Quaternion.Dot(rotation, rotation) - 1) < .001f)) throw new InvalidDataException("Invalid Plague prop rotation.");
        return new Pose(bodyBasisInBone * position, bodyBasisInBone * rotation);
    }

    void Load(string path)
    {
        var skeleton = TooManyEmotes.Plugin.humanoidSkeletonPrefab.transform;
        var bones = skeleton.GetComponentsInChildren<Transform>(true).ToDictionary(b => b.name);
        var right = (bones["arm.R_upper"].position - bones["arm.L_upper"].position).normalized;
        var spine = bones["spine.004"].position - bones["spine"].position;
        var forward = Vector3.ProjectOnPlane(spine, right).normalized;
        var basis = Quaternion.LookRotation(Vector3.Cross(right, forward), forward);
        // Local gives the prefab body frame, x across the upper arms, y up the spine, z their
        // cross product, relative to a bone's bind rotation.
        Quaternion Local(string name) => Quaternion.Inverse(bones[name].rotation) * basis;
        TorsoLength = spine.magnitude;
        ReferenceScale = Mathf.Abs(skeleton.lossyScale.x);

        var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit") ?? Shader.Find("Standard");
        if (!shader) throw new InvalidOperationException("No compatible Plague prop shader.");
        // Sizes vary, so instead of a length check each count is bounded when read and any
        // trailing bytes are rejected after the cane.
        using var file = File.OpenRead(path);
        using var r = new BinaryReader(file);
        if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "PLAGUE01") throw new InvalidDataException("Invalid Plague prop format.");
        int frames = Count(r, 4096);
        hatWeights = r.ReadBytes(frames);
        // ReadBytes returns fewer bytes at the end of the stream instead of throwing.
        if (hatWeights.Length != frames) throw new EndOfStreamException();
        Seat = ReadBind(r, Local("spine.004"));
        LeftGrip = ReadBind(r, Local("hand.L"));
        RightGrip = ReadBind(r, Local("hand.R"));
        ThumbTip = Local("finger1.L.001") * Vector(r);
        IndexTip = Local("finger2.L.001") * Vector(r);
        LoadMesh(r, shader, 0, "Black top hat");
        LoadMesh(r, shader, 1, "Walnut cane");
        if (file.Position != file.Length) throw new InvalidDataException("Unexpected Plague prop data.");
    }

    void LoadMesh(BinaryReader r, Shader shader, int slot, string name)
    {
        int vertices = Count(r, 65535), materialCount = Count(r, 16);
        var points = new Vector3[vertices];
        var normals = new Vector3[vertices];
        for (int i = 0; i < vertices; i++) { points[i] = Vector(r); normals[i] = Vector(r); }
        // Stored in its slot before submeshes are read so Dispose destroys it if a later read
        // fails; subMeshCount must be set before SetTriangles targets submesh i.
        var mesh = meshes[slot] = new Mesh { name = name, vertices = points, normals = normals, subMeshCount = materialCount };
        surfaces[slot] = new Material[materialCount];
        for (int i = 0; i < materialCount; i++)
        {
            var c = Vector(r);
            // File colours are taken as linear and converted to gamma space.
            var color = new Color(c.x, c.y, c.z, 1f).gamma;
            var material = surfaces[slot][i] = new Material(shader) { name = name + " " + i };
            materials.Add(material);
            string colorProperty = material.HasProperty("_BaseColor") ? "_BaseColor" : material.HasProperty("_UnlitColor") ? "_UnlitColor" : "_Color";
            material.SetColor(colorProperty, color);
            // Read even when the shader lacks the property, keeping the stream aligned.
            float metallic = r.ReadSingle(), smoothness = r.ReadSingle();
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
            // Every index must be below the vertex count, and vertex counts up to 65535 keep
            // indices within 16 bits.
            int indices = Count(r, 75000);
            if (indices % 3 != 0) throw new InvalidDataException("Invalid Plague prop face count.");
            var triangles = new int[indices];
            for (int index = 0; index < indices; index++)
            {
                triangles[index] = r.ReadUInt16();
                if (triangles[index] >= vertices) throw new InvalidDataException("Invalid Plague prop face.");
            }
            // Per-submesh bounds are skipped; RecalculateBounds runs once after all are set.
            mesh.SetTriangles(triangles, i, false);
        }
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Wraps phase into [0, 1), scales it by the weight count and lerps neighbouring bytes, the
    /// last wrapping to the first. With 4 weights, phase 0.125 gives scaled 0.5, halfway between
    /// weights 0 and 1, and 0.875 blends weight 3 with weight 0; the % on first covers a scaled
    /// value equal to the count.
    /// </summary>
    internal float HatWeight(float phase)
    {
        float scaled = Mathf.Repeat(phase, 1f) * hatWeights.Length;
        int first = Mathf.FloorToInt(scaled) % hatWeights.Length;
        return Mathf.Lerp(hatWeights[first], hatWeights[(first + 1) % hatWeights.Length], scaled - first) / 255f;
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
        // Clears any earlier props first, as both begin hooks can fire for one emote.
        Remove(owner);
        if (!owner.metarig || !owner.humanoidSkeleton) return;
        var bones = owner.metarig.GetComponentsInChildren<Transform>(true);
        // Attaching needs all five bones; the follower gets them in this order.
        string[] names = { "spine.004", "hand.L", "hand.R", "finger1.L.001", "finger2.L.001" };
        var tracked = Array.ConvertAll(names, n => Array.Find(bones, b => b.name == n));
        if (Array.Exists(tracked, t => !t)) return;
        var root = new GameObject("Dancing.PlagueProps");
        root.transform.SetParent(owner.transform, false);
        root.layer = owner.isSimpleEmoteController ? TooManyEmotes.UI.AnimationPreviewer.renderLayer : 6;
        // Hat and cane are children on the root's layer, each with its slot's shared mesh and
        // materials.
        var hatRenderer = CreateProp(root, "Hat", 0);
        var caneRenderer = CreateProp(root, "Cane", 1);
        var follower = root.AddComponent<PlaguePropsFollower>();
        owners.Add(owner, follower);
        follower.Attach(this, owner, tracked, hatRenderer, caneRenderer);
    }

    MeshRenderer CreateProp(GameObject root, string name, int slot)
    {
        var prop = new GameObject(name) { layer = root.layer };
        prop.transform.SetParent(root.transform, false);
        prop.AddComponent<MeshFilter>().sharedMesh = meshes[slot];
        var renderer = prop.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = surfaces[slot];
        return renderer;
    }

    internal void Remove(EmoteController owner)
    {
        if (!owners.TryGetValue(owner, out var follower)) return;
        owners.Remove(owner);
        // The entry goes first so the follower's later Forget finds nothing; hiding it now covers
        // the delay before Destroy completes.
        if (!follower) return;
        follower.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(follower.gameObject);
    }

    internal void Forget(EmoteController owner, PlaguePropsFollower follower)
    {
        // Keeps an entry that now points at a newer follower.
        if (owners.TryGetValue(owner, out var stored) && stored == follower) owners.Remove(owner);
    }

    public void Dispose()
    {
        if (active == this) active = null;
        hooks.UnpatchSelf();
        // Keys are copied because Remove edits the dictionary; null checks cover slots a failed
        // load never filled.
        foreach (var owner in owners.Keys.ToArray()) Remove(owner);
        foreach (var mesh in meshes) if (mesh) UnityEngine.Object.Destroy(mesh);
        foreach (var material in materials) if (material) UnityEngine.Object.Destroy(material);
    }
}
