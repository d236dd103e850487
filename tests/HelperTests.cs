/*
 * Exercises the helpers attached to special emotes: a walking follower, the seal's camera pivot, a
 * jacket that tracks the hands, and props on the head and hand. Most tests register the four
 * special dances from one bundle plus shipped placeholder assets, spawn players, perform an emote
 * and step frames with Frames.Run. They then inspect child behaviours, mesh names, positions, the
 * camera pivot and Harmony patches. The Furret, Jacket and Plague writers build asset files byte
 * by byte, so other tests can feed known numbers or a single fault: a wrong magic, one trailing
 * byte, or a face index past the vertices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TooManyEmotes;
using TooManyEmotes.Patches;
using UnityEngine;
using Xunit;
using Movement = Dancing.FurretFollower.Movement;

namespace Dancing.Tests;

public class HelperTests : Host
{
    /// <summary>
    /// The four dances the plugin gives helpers to; bouncing_seal is the one that adds no behaviour
    /// to the player, as EveryEndPathRemovesTheHelpers checks.
    /// </summary>
    private static readonly string[] Specials = { "furret_walk", "bouncing_seal", "flower_man_battle_idle", "plague_doctor_dance" };
    /// <summary>
    /// Shared vertex positions for every synthetic mesh; the first vertex sits 0.3 below the
    /// origin, so the triangle's lowest point is at y = -0.3.
    /// </summary>
    private static readonly Vector3[] Triangle = { new(0f, -0.3f, 0f), new(1f, 0f, 0f), new(0f, 0f, 1f) };

    private static byte[] Write(string magic, Action<BinaryWriter> body)
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(Encoding.ASCII.GetBytes(magic));
            body(writer);
        }
        // The writer is disposed before this, but MemoryStream.ToArray still returns the bytes
        // from a closed stream.
        return stream.ToArray();
    }

    /// <summary>
    /// Writes each vector as three floats in x, y, z order; BinaryWriter writes them little-endian.
    /// </summary>
    private static void Vectors(BinaryWriter w, params Vector3[] values)
    {
        foreach (var v in values)
        {
            w.Write(v.x);
            w.Write(v.y);
            w.Write(v.z);
        }
    }

    /// <summary>Three vertices, one triangle, the given stride frames and an optional perch frame.</summary>
    private static byte[] Furret(string magic = "FURMESH1", int frames = 2, float cycle = 1f, int corner = 2) => Write(magic, w =>
    {
        // Header: two counts of 3 for the three vertices and three indices that follow, then the
        // stride frame count, the cycle length and six zero floats.
        w.Write(3); w.Write(3); w.Write(frames); w.Write(cycle);
        for (int i = 0; i < 6; i++) w.Write(0f);
        // The triangle's indices as 32-bit ints; corner 3 points past the three vertices, which is
        // the "face" fault.
        w.Write(0); w.Write(1); w.Write(corner);
        // FURMESH2 writes one extra position-and-normal set after the stride frames, the perch
        // frame; any other magic writes exactly one set per frame.
        for (int f = 0; f < frames + (magic == "FURMESH2" ? 1 : 0); f++)
            foreach (var p in Triangle) Vectors(w, p, Vector3.up);
    });

    private static byte[] Jacket(string magic = "JACKET01", int frames = 2, float cycle = 1f, int corner = 2) => Write(magic, w =>
    {
        // The jacket layout differs from Furret's: the ints 3, 1, the frame count and 1 come
        // before the cycle length, indices are 16-bit, and each frame holds positions only, with
        // no normals.
        w.Write(3); w.Write(1); w.Write(frames); w.Write(1); w.Write(cycle);
        Vectors(w, Vector3.zero, Vector3.zero);
        w.Write(new byte[3]);
        // After the three 16-bit indices come two zero bytes; corner 3 again yields an index past
        // the vertices.
        w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)corner); w.Write((byte)0); w.Write((byte)0);
        for (int f = 0; f < frames; f++) Vectors(w, Triangle);
    });

    /// <summary>
    /// The props file carries no frame count or cycle: a length-prefixed weight byte array, three
    /// blocks of a zero vector with the floats 0, 0, 0, 1, two zero vectors, then two meshes, each
    /// with vertices, normals, a vector of ones, two floats and 16-bit indices.
    /// </summary>
    private static byte[] Plague(string magic = "PLAGUE01", byte[] weights = null, int corner = 2) => Write(magic, w =>
    {
        // Without weights the file holds a single zero weight byte, so the array is never empty.
        weights ??= new byte[1];
        w.Write(weights.Length); w.Write(weights);
        for (int i = 0; i < 3; i++) { Vectors(w, Vector3.zero); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f); }
        Vectors(w, Vector3.zero, Vector3.zero);
        for (int mesh = 0; mesh < 2; mesh++)
        {
            w.Write(3); w.Write(1);
            foreach (var p in Triangle) Vectors(w, p, Vector3.up);
            Vectors(w, Vector3.one); w.Write(0f); w.Write(0.5f);
            // The 3 is the index count; both meshes get the same corner, so a face fault lands in
            // each.
            w.Write(3); w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)corner);
        }
    });

    /// <summary>
    /// Registers all four specials as 2 s humanoid clips and copies the shipped assets each helper
    /// loads; bouncing_seal needs none. It must run before Spawn and Emote, since Start is what
    /// registers the emotes.
    /// </summary>
    private void StartWithPlaceholders()
    {
        Bundle("a.dancebundle", Specials.Select(s => s + " 2 humanoid").ToArray());
        foreach (var name in new[] { "furret_walk.mesh", "furret_walk.png", "flower_man_battle_idle.jacket", "plague_doctor_dance.props" })
            Placeholder(name);
        Start();
    }

    /// <summary>
    /// Compares vectors with a 0.001 distance tolerance, because positions come from float math on
    /// bones.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"expected {expected}, got {actual}");

    /// <summary>
    /// Looks across every object Frames tracks, not just one player, so an emptiness check proves
    /// that no follower survived anywhere.
    /// </summary>
    private static List<T> Live<T>() => Frames.objects.SelectMany(o => o.components).OfType<T>().ToList();

    [Fact]
    public void FurretMovesThroughEveryPhaseBesideTheDancer()
    {
        StartWithPlaceholders();
        var player = Spawn(Vector3.zero);
        Assert.True(player.PerformEmote(Emote("furret_walk")));
        var follower = Follower<FurretFollower>(player);
        // The follower is a child of the dancer, so it moves with the player and
        // GetComponentsInChildren finds it.
        Assert.Same(player.transform, follower.transform.parent);
        // Seeded with the phase right after PerformEmote, so the first expected entry, Peek, is
        // the starting phase.
        var seen = new List<Movement> { follower.Phase };
        // Runs 2400 frames, 40 s at the 60 frames per second the comment below assumes (frame 40 =
        // 0.67 s). Between frames 40 and 99 the dancer moves 60 × 0.03 = 1.8 units along z.
        for (int frame = 0; frame < 60 * 40; frame++)
        {
            // The dancer walks forward from 0.67 s to 1.67 s.
            if (frame is >= 40 and < 100)
                player.transform.position += new Vector3(0f, 0f, 0.03f);
            Frames.Run();
            // Only changes are appended, so seen lists runs of phases, not frames.
            if (seen[^1] != follower.Phase)
                seen.Add(follower.Phase);
        }
        // Only the first seven runs are checked; whatever follows the return to Orbit is not
        // constrained.
        Assert.Equal(new[] { Movement.Peek, Movement.Follow, Movement.Orbit, Movement.Climb, Movement.Perch,
            Movement.Descend, Movement.Orbit }, seen.Take(7));
    }

    [Fact]
    public void SealLowersTheLocalPivotAndPinsTheCamera()
    {
        StartWithPlaceholders();
        var local = Spawn(Vector3.zero, local: true);
        var remote = Spawn(new Vector3(3f, 0f, 0f));
        // Both are static and shared by every player, so only the local dancer's seal may move
        // them.
        var pivot = ThirdPersonEmoteController.emoteCameraPivot;
        var container = ThirdPersonEmoteController.localPlayerCameraContainer;
        remote.PerformEmote(Emote("bouncing_seal"));
        // A remote seal leaves the pivot at its default height of 1.6, the value the end-path test
        // expects after cleanup.
        Assert.Equal(1.6f, pivot.localPosition.y);

        local.PerformEmote(Emote("bouncing_seal"));
        // The local seal drops the pivot to 0.62.
        Assert.Equal(0.62f, pivot.localPosition.y);
        local.transform.position = new Vector3(0f, 0f, 1f);
        Frames.Run();
        // The camera keeps the view it had before the dance, following the dancer.
        Near(new Vector3(0f, 1.6f, -1.5f), container.position);
        // With the dancer at z = 1 the container sat at z = -1.5, and at z = 2 it must sit at
        // -0.5. That is the same (0, 1.6, -2.5) offset, even after first-person emotes are
        // enabled.
        ThirdPersonEmoteController.firstPersonEmotesEnabled = true;
        local.transform.position = new Vector3(0f, 0f, 2f);
        Frames.Run();
        Near(new Vector3(0f, 1.6f, -0.5f), container.position);
    }

    [Theory]
    [InlineData("stop")]
    [InlineData("reset")]
    [InlineData("disable")]
    [InlineData("destroy")]
    public void EveryEndPathRemovesTheHelpers(string end)
    {
        // Each end path runs over all four specials in turn, on a fresh local player each time.
        StartWithPlaceholders();
        foreach (var dance in Specials)
        {
            var player = Spawn(Vector3.zero, local: true);
            var pivot = ThirdPersonEmoteController.emoteCameraPivot;
            player.PerformEmote(Emote(dance));
            Frames.Run();
            // A seal adds no Dancing behaviour to the player; every other special adds exactly
            // one.
            Assert.Equal(dance == "bouncing_seal" ? 0 : 1,
                player.GetComponentsInChildren<MonoBehaviour>().Count(b => b.GetType().Namespace == "Dancing"));
            // The four end paths are stopping, resetting, disabling the controller and destroying
            // the player object.
            if (end == "stop") player.StopPerformingEmote();
            else if (end == "reset") player.ResetPerformingEmote();
            else if (end == "disable") player.enabled = false;
            else UnityEngine.Object.Destroy(player.gameObject);
            Frames.Run();
            // One frame after the end, no follower of any kind remains and the shared pivot is
            // back at 1.6.
            Assert.Empty(Live<FurretFollower>());
            Assert.Empty(Live<FlowerJacketFollower>());
            Assert.Empty(Live<PlaguePropsFollower>());
            Assert.Equal(1.6f, pivot.localPosition.y);
            // Removes this iteration's player so that it does not carry over into the next dance.
            UnityEngine.Object.Destroy(player.gameObject);
            Frames.Run();
        }
    }

    [Fact]
    public void JacketAndPropsFollowTheHands()
    {
        StartWithPlaceholders();
        // Spawned away from the origin so that bone positions are not trivially zero.
        var player = Spawn(new Vector3(1f, 0f, 2f));
        // Single throws if the rig has no bone with that name, or several.
        Transform Bone(string name) => player.metarig.GetComponentsInChildren<Transform>().Single(b => b.name == name);
        player.PerformEmote(Emote("flower_man_battle_idle"));
        // The expected mesh name below pins which jacket frame is showing after 35 frames of the
        // placeholder asset.
        Frames.Run(35);
        var jacket = Follower<FlowerJacketFollower>(player);
        // The placeholder's fingertip offsets are zero, so the prop sits between the finger bones.
        Near((Bone("finger1.L.001").position + Bone("finger2.L.001").position) * 0.5f, jacket.transform.position);
        Assert.Equal("Flower jacket 1", jacket.GetComponent<MeshFilter>().sharedMesh.name);

        // Switching dances on the same player swaps helpers: the props follower appears and no
        // jacket follower is left anywhere.
        player.PerformEmote(Emote("plague_doctor_dance"));
        Frames.Run();
        var props = Follower<PlaguePropsFollower>(player).GetComponentsInChildren<MeshRenderer>();
        // The hat follows spine.004 and the cane follows the right hand, within Near's tolerance.
        Near(Bone("spine.004").position, props.Single(r => r.name == "Hat").transform.position);
        Near(Bone("hand.R").position, props.Single(r => r.name == "Cane").transform.position);
        Assert.Empty(Live<FlowerJacketFollower>());
    }

    [Theory]
    [InlineData("furret_walk.mesh", "magic")]
    [InlineData("furret_walk.mesh", "trailing")]
    [InlineData("furret_walk.mesh", "face")]
    [InlineData("flower_man_battle_idle.jacket", "magic")]
    [InlineData("flower_man_battle_idle.jacket", "trailing")]
    [InlineData("flower_man_battle_idle.jacket", "face")]
    [InlineData("plague_doctor_dance.props", "magic")]
    [InlineData("plague_doctor_dance.props", "trailing")]
    [InlineData("plague_doctor_dance.props", "face")]
    public void ABrokenAssetLeavesTheEmoteRegisteredWithoutHelper(string file, string fault)
    {
        // The dance is the file name without its extension, so each case registers only the dance
        // whose asset is broken.
        string dance = Path.GetFileNameWithoutExtension(file);
        Bundle("a.dancebundle", dance + " 2 humanoid");
        // The furret texture is always present, so for furret_walk only the broken mesh can make
        // loading fail.
        Placeholder("furret_walk.png");
        byte[] data = fault switch
        {
            "magic" => dance == "furret_walk" ? Furret("FURMESH3") : dance == "plague_doctor_dance" ? Plague("PLAGUE02") : Jacket("JACKET02"),
            "face" => dance == "furret_walk" ? Furret(corner: 3) : dance == "plague_doctor_dance" ? Plague(corner: 3) : Jacket(corner: 3),
            _ => (dance == "furret_walk" ? Furret() : dance == "plague_doctor_dance" ? Plague() : Jacket()).Append((byte)0).ToArray()
        };
        File.WriteAllBytes(Path.Combine(Dances, file), data);
        Start();

        // The failure is logged with the emote's display name and the exception type.
        Assert.Contains($"Could not initialize {Emote(dance).displayName} playback: System.IO.InvalidDataException", Log.ToString());
        // A failed helper leaves no Harmony patch under any helper id, not even under the ids of
        // helpers whose assets were never provided.
        Assert.False(Patched("local.dancing.furret") || Patched("local.dancing.flowerjacket") || Patched("local.dancing.plagueprops"));
        var player = Spawn(Vector3.zero);
        // The emote still performs; only its helper is absent.
        Assert.True(player.PerformEmote(Emote(dance)));
        Frames.Run();
        Assert.DoesNotContain(player.GetComponentsInChildren<MonoBehaviour>(), b => b.GetType().Namespace == "Dancing");
    }

    [Fact]
    public void AFailedSecondJacketLeavesTheRunningOneHooked()
    {
        StartWithPlaceholders();
        // Folder is the plugin folder, one level above Dances where the asset lives, so the second
        // jacket cannot find its file.
        Assert.Throws<FileNotFoundException>(() => new FlowerJacket(Emote("flower_man_battle_idle"), Folder));
        var player = Spawn(Vector3.zero);
        player.PerformEmote(Emote("flower_man_battle_idle"));
        // The failed construction must not undo the hooks of the jacket started with the plugin.
        Assert.NotNull(Follower<FlowerJacketFollower>(player));
    }

    [Fact]
    public void FurretPicksFramesAndLiftsOnKnownNumbers()
    {
        Placeholder("furret_walk.png");
        var emote = new UnlockableEmote { emoteName = "furret_walk" };
        // Constructors read the file immediately: perched is built from an 8-frame, 1.2 s FURMESH2
        // file before that file is overwritten with the plain 2-frame one.
        File.WriteAllBytes(Path.Combine(Dances, "furret_walk.mesh"), Furret("FURMESH2", 8, 1.2f));
        var perched = new FurretCompanion(emote, Dances);
        File.WriteAllBytes(Path.Combine(Dances, "furret_walk.mesh"), Furret());
        var plain = new FurretCompanion(emote, Dances);
        // The try/finally disposes both companions even when an assertion fails.
        try
        {
            // 2 s wraps to 0.8 s of the 1.2 s cycle, and 0.8 / 1.2 × 8 = 5.33, so stride 5.
            Assert.Equal("Furret stride 5", perched.MeshAt(2f).name);
            // Negative time wraps forward: -0.1 s becomes 1.1 s, and 1.1 / 1.2 × 8 = 7.33, so
            // stride 7.
            Assert.Equal("Furret stride 7", perched.MeshAt(-0.1f).name);
            Assert.Equal("Furret stride 0", perched.SettlingMesh(0f).name);
            Assert.Equal("Furret settling 2", perched.SettlingMesh(0.62f).name);
            // By 1.5 s settling is finished, and the perch frame itself is returned.
            Assert.Same(perched.PerchMesh, perched.SettlingMesh(1.5f));
            Assert.Equal("Furret perch", perched.PerchMesh.name);
            // Without a perch frame, settling never leaves the stride.
            Assert.Equal("Furret stride 0", plain.SettlingMesh(0.5f).name);
            var frame = perched.MeshAt(0f);
            Assert.Equal(0.25f, perched.ClearanceLift(frame, Vector3.up, 0.1f, 0.8f), 5);
            Assert.Equal(0f, perched.ClearanceLift(frame, Vector3.up, 0.5f, 1f));
        }
        finally
        {
            perched.Dispose();
            plain.Dispose();
        }
    }

    [Fact]
    public void JacketFramesAndHatWeightsOnKnownNumbers()
    {
        File.WriteAllBytes(Path.Combine(Dances, "flower_man_battle_idle.jacket"), Jacket(frames: 20, cycle: 2f));
        File.WriteAllBytes(Path.Combine(Dances, "plague_doctor_dance.props"), Plague(weights: new byte[] { 0, 255, 51, 102 }));
        // Empty UnlockableEmote objects are enough here; the path passed is Dances itself.
        var jacket = new FlowerJacket(new UnlockableEmote(), Dances);
        var props = new PlagueProps(new UnlockableEmote(), Dances);
        try
        {
            // 5.05 s wraps to 1.05 s of the 2 s cycle, and 1.05 / 2 × 20 = 10.5, so frame 10.
            // Likewise -0.1 s becomes 1.9 s, which gives frame 19.
            Assert.Equal("Flower jacket 10", jacket.FrameAt(5.05f).name);
            Assert.Equal("Flower jacket 19", jacket.FrameAt(-0.1f).name);
            // The bytes read as 0, 1, 0.2 and 0.4 of 255. The 0.5 at 0.125 lies midway between the
            // first two, the 0.2 at 0.875 lies midway between 0.4 and the wrap back to 0, and
            // 1.125 repeats 0.125.
            Assert.Equal(0.5f, props.HatWeight(0.125f), 5);
            Assert.Equal(0.2f, props.HatWeight(0.875f), 5);
            Assert.Equal(0.5f, props.HatWeight(1.125f), 5);
        }
        finally
        {
            jacket.Dispose();
            props.Dispose();
        }
    }

    [Fact]
    public void DestroyingThePluginDisposesEveryHelper()
    {
        StartWithPlaceholders();
        var player = Spawn(Vector3.zero);
        player.PerformEmote(Emote("furret_walk"));
        Frames.Run();
        var follower = Follower<FurretFollower>(player);
        var mesh = follower.GetComponent<MeshFilter>().sharedMesh;
        var material = follower.GetComponent<MeshRenderer>().sharedMaterial;
        // Destroying the plugin's object must tear down followers, their mesh and material, and
        // every Harmony patch the plugin owns.
        UnityEngine.Object.Destroy(Plugin.gameObject);
        Frames.Run();
        Assert.Empty(Live<FurretFollower>());
        // A destroyed Unity object compares as false, so both must have been destroyed.
        Assert.False(mesh || material);
        Assert.DoesNotContain(new[] { "furret", "seal", "flowerjacket", "plagueprops", "sharedmusic" }, id => Patched("local.dancing." + id));
    }
}
