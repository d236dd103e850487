/*
 * The host's part for the tests, as the example does it: a fresh scene, the emote mod started, a
 * plug-ins folder of the test's own with a Dances folder, and DancePlugin started from it as
 * BepInEx would. The log is captured from the console.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using TooManyEmotes;
using TooManyEmotes.Audio;
using TooManyEmotes.Patches;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dancing.Tests;

public abstract class Host : IDisposable
{
    private readonly TextWriter console = Console.Out;
    protected readonly StringWriter Log = new();
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "dancing-" + Guid.NewGuid().ToString("N"));
    protected DancePlugin Plugin;

    protected Host()
    {
        Frames.Reset();
        Chainloader.PluginInfos.Clear();
        AudioManager.muteEmoteAudio = AudioManager.dmcaFreeMode = false;
        ThirdPersonEmoteController.firstPersonEmotesEnabled = false;
        Directory.CreateDirectory(Dances);
        Console.SetOut(Log);
        Chainloader.Load(typeof(TooManyEmotes.Plugin), typeof(TooManyEmotes.Plugin).Assembly.Location);
    }

    protected string Dances => Path.Combine(Folder, "Dances");

    protected void Bundle(string relativePath, params string[] clips)
    {
        string path = Path.Combine(Dances, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, new[] { "dancebundle" }.Concat(clips));
    }

    /// <summary>Copies a shipped placeholder asset into this test's Dances folder.</summary>
    protected void Placeholder(string name) =>
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Dances", name), Path.Combine(Dances, name));

    /// <summary>Starts DancePlugin as BepInEx would, then runs the frame its coroutines finish in.</summary>
    protected DancePlugin Start()
    {
        Plugin = (DancePlugin)Chainloader.Load(typeof(DancePlugin), Path.Combine(Folder, "Dancing.dll"));
        Frames.Run();
        return Plugin;
    }

    protected static UnlockableEmote Emote(string name) => EmotesManager.allUnlockableEmotesDict[name];

    protected static EmoteControllerPlayer Spawn(Vector3 position, bool local = false)
    {
        var player = new GameObject("Player").AddComponent<EmoteControllerPlayer>();
        player.transform.position = position;
        if (local)
            player.InitializeLocalPlayer();
        return player;
    }

    protected static T Follower<T>(EmoteController owner) => owner.GetComponentsInChildren<T>(true).SingleOrDefault();

    protected static bool Patched(string harmonyId) => Harmony.GetAllPatchedMethods()
        .Any(m => Harmony.GetPatchInfo(m).Owners.Any(owner => owner.StartsWith(harmonyId + ".")));

    public void Dispose()
    {
        Frames.Reset();
        Console.SetOut(console);
        Directory.Delete(Folder, true);
    }
}
