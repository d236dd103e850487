/*
 * Example host: plays the part of the game, BepInEx and TooManyEmotes for the Dancing plug-in,
 * and no more. It starts the emote mod, optionally the legacy Hip to Be Square mod, then every
 * plug-in in the plug-ins folder as BepInEx does, and runs frames. It prints the log and the
 * registered emotes, mixes a soundtrack three players dance together, shows each dance helper
 * working for a local and a remote player, and tears the plug-in down.
 *
 * Usage: Example [plug-ins folder] [--legacy]
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TooManyEmotes;
using TooManyEmotes.Audio;
using TooManyEmotes.Patches;
using UnityEngine;

// The first argument that does not start with "--" names the plug-in folder. With no such
// argument, the plugins folder beside the executable is used, so "Example --legacy" loads the
// legacy mod from the default folder.
string folder = args.FirstOrDefault(a => !a.StartsWith("--")) ?? Path.Combine(AppContext.BaseDirectory, "plugins");
// The emote mod must be started first. Its Awake creates the EmotesManager lists and the audio
// caches, and the legacy mod and the Dancing plug-in add to these; if it started later, they would
// find the lists null.
Chainloader.Load(typeof(TooManyEmotes.Plugin), typeof(TooManyEmotes.Plugin).Assembly.Location);
if (args.Contains("--legacy"))
    Chainloader.Load(typeof(HipToBeSquare.DancePlugin), typeof(HipToBeSquare.DancePlugin).Assembly.Location);
// If several types qualify, this holds the last one started, and only that one is destroyed at
// tear-down.
BaseUnityPlugin dancing = null;
// The files are sorted ordinally, so the load order does not depend on how the directory lists
// them. Each type deriving from BaseUnityPlugin with a BepInPlugin attribute is started, with the
// dll's path as its Location.
foreach (string path in Directory.GetFiles(Path.GetFullPath(folder), "*.dll").OrderBy(p => p, StringComparer.Ordinal))
    foreach (Type type in Assembly.LoadFrom(path).GetTypes()
                 .Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
        dancing = Chainloader.Load(type, path);
if (dancing == null)
{
    Console.WriteLine("No plug-in in " + folder);
    return 1;
}
// Soundtrack coroutines resume in the next frame.
Frames.Run(2);

Console.WriteLine("\n== Registered emotes (id, name, title) ==");
foreach (var emote in EmotesManager.allUnlockableEmotes)
    Console.WriteLine($"{emote.emoteId,3}  {emote.emoteName,-24} {emote.displayName}");

var listener = new GameObject("Camera").AddComponent<AudioListener>();
EmoteControllerPlayer Spawn(string name, Vector3 at)
{
    var player = new GameObject(name).AddComponent<EmoteControllerPlayer>();
    player.transform.position = at;
    return player;
}
// Returns null for a name that is not registered, so the helper loop skips dances the plug-in did
// not add.
UnlockableEmote Emote(string name) => EmotesManager.allUnlockableEmotesDict.TryGetValue(name, out var e) ? e : null;

Console.WriteLine("\n== Shared dance music ==");
// Takes the first registered emote with a soundtrack under its emoteName, in either the DMCA or
// the DMCA-free dictionary.
var track = EmotesManager.allUnlockableEmotes.FirstOrDefault(e => AudioManager.AudioExists(e.emoteName));
if (track == null)
    Console.WriteLine("No soundtrack registered: put NAME.ogg beside a bundle in Dances/ to hear one.");
else
{
    // If the listener stays at the origin, the audio sources sit 1.5 m above each player and are
    // about 2.5, 6.2 and 12.1 m away, all inside the sources' 20 m maxDistance.
    var dancers = new[] { Spawn("Near", new Vector3(2f, 0f, 0f)), Spawn("Middle", new Vector3(6f, 0f, 0f)), Spawn("Far", new Vector3(12f, 0f, 0f)) };
    // Near starts alone. PerformEmote plays its own track from sample 0, outside any group.
    dancers[0].PerformEmote(track);
    // These frames advance Near's animation and audio, so the others join mid-track rather than at
    // the start.
    Frames.Run(30);
    // This first sync makes an EmoteSyncGroup led by Near, whose playing source becomes the
    // group's audio for this emote. Middle then copies Near's clip and timeSamples.
    dancers[1].SyncWithEmoteController(dancers[0]);
    dancers[2].SyncWithEmoteController(dancers[0]);
    // Mute reflects UpdateVolume, which checks the global mute and DMCA-free mode with a DMCA
    // clip, not distance. Only dancers still performing are listed.
    void Report(string when)
    {
        Console.WriteLine(when + ":");
        foreach (var dancer in dancers.Where(d => d.isPerformingEmote))
        {
            var source = dancer.personalEmoteAudioSource.audioSource;
            Console.WriteLine($"  {dancer.name,-7} {Vector3.Distance(source.transform.position, listener.transform.position),5:F1} m  "
                + $"{(source.mute ? "muted  " : "AUDIBLE")}  sample {source.timeSamples}");
        }
    }
    Frames.Run(10);
    Report($"'{track.displayName}' danced by three players");
    // Near's source was the group's audio, so the group hands it to the first remaining member
    // performing the same emote (Middle). Middle restarts its own track from sample 0, while Far
    // keeps its copied position.
    dancers[0].StopPerformingEmote();
    Frames.Run();
    Report("Near leaves the group");
    foreach (var dancer in dancers)
        UnityEngine.Object.Destroy(dancer.gameObject);
    Frames.Run();
}

Console.WriteLine("\n== Dance helpers ==");
var local = Spawn("Local", new Vector3(0f, 0f, 3f));
// With the player at (0, 0, 3), the pivot is at height 1.6 and the camera target 2.5 m behind it.
// That puts the camera container at (0, 1.6, 0.5).
local.InitializeLocalPlayer();
// Remote never calls InitializeLocalPlayer, so it acts as another client's player with no camera.
var remote = Spawn("Remote", new Vector3(3f, 0f, 3f));
// The pivot is internal and is read by reflection. It is only set once InitializeLocalPlayer has
// run, so this read must come after that call.
var pivot = (Transform)AccessTools.Field(typeof(ThirdPersonEmoteController), "emoteCameraPivot").GetValue(null);
// Throws if the metarig has no bone of that name.
Transform Bone(EmoteController owner, string name) => owner.metarig.GetComponentsInChildren<Transform>().First(b => b.name == name);
string Helpers(EmoteController owner) => string.Join(", ", owner.GetComponentsInChildren<MonoBehaviour>()
    .Where(b => b.GetType().Namespace == "Dancing").Select(b => b.GetType().Name).DefaultIfEmpty("none"));
foreach (string name in new[] { "furret_walk", "bouncing_seal", "flower_man_battle_idle", "plague_doctor_dance" })
{
    var dance = Emote(name);
    if (dance == null)
        continue;
    Console.WriteLine($"{dance.displayName}: camera pivot height before {pivot.localPosition.y:F2}");
    local.PerformEmote(dance);
    remote.PerformEmote(dance);
    if (name == "furret_walk")
    {
        // 30 s of dancing, the remote player walking for the first two; each phase change is shown.
        var phases = new System.Collections.Generic.Dictionary<MonoBehaviour, object>();
        for (int frame = 0; frame < 1800; frame++)
        {
            // 80 frames of 0.03 m move Remote 2.4 m along +z, from z 3 to 5.4.
            if (frame is >= 40 and < 120)
                remote.transform.position += new Vector3(0f, 0f, 0.03f);
            Frames.Run();
            foreach (var player in new EmoteController[] { local, remote })
            foreach (var furret in player.GetComponentsInChildren<MonoBehaviour>().Where(b => b.GetType().Name == "FurretFollower"))
            {
                // Phase is a non-public instance property. A line is printed on first sight of a
                // follower and whenever its phase changes.
                var phase = furret.GetType().GetProperty("Phase", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(furret);
                if (!phases.TryGetValue(furret, out var last) || !Equals(last, phase))
                    Console.WriteLine($"  {Time.time,5:F2} s {player.name}: {phase} at {furret.transform.position} (dancer at {player.transform.position})");
                // Keyed by component, so each player's follower is tracked on its own.
                phases[furret] = phase;
            }
        }
        local.StopPerformingEmote();
        remote.StopPerformingEmote();
        Frames.Run();
        // Shows whether stopping the emote removed each player's helpers.
        Console.WriteLine($"  stopped: helpers left: local {Helpers(local)}, remote {Helpers(remote)}");
        continue;
    }
    Frames.Run(90);
    Console.WriteLine($"  during {pivot.localPosition.y:F2}, camera container at {ThirdPersonEmoteController.localPlayerCameraContainer.position}");
    foreach (var player in new EmoteController[] { local, remote })
        foreach (var follower in player.GetComponentsInChildren<MonoBehaviour>().Where(b => b.GetType().Namespace == "Dancing"))
        {
            // Lists the mesh renderers under the helper, excluding any on the helper's own
            // transform.
            var props = follower.GetComponentsInChildren<MeshRenderer>().Where(r => r.transform != follower.transform)
                .Select(r => $"{r.name} at {r.transform.position}");
            Console.WriteLine($"  {player.name}: {follower.GetType().Name} at {follower.transform.position}"
                + $" (left hand {Bone(player, "hand.L").position}, right hand {Bone(player, "hand.R").position}) {string.Join(", ", props)}");
        }
    local.StopPerformingEmote();
    remote.StopPerformingEmote();
    Frames.Run();
    Console.WriteLine($"  stopped: pivot height {pivot.localPosition.y:F2}; helpers left: local {Helpers(local)}, remote {Helpers(remote)}");
}

Console.WriteLine("\n== Tear-down ==");
// Dances again so that a helper exists when the plug-in is destroyed.
local.PerformEmote(Emote("furret_walk"));
Frames.Run();
Console.WriteLine("Dancing the Furret Walk: helpers " + Helpers(local));
UnityEngine.Object.Destroy(dancing.gameObject);
Frames.Run();
// Counts methods that still have at least one patch owner after the plug-in is gone.
Console.WriteLine($"Plug-in destroyed: helpers left {Helpers(local)}, methods still patched {Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0)}");
return 0;
