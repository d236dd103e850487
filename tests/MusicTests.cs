/*
 * Tests the soundtrack side: .ogg files next to a dance become standard and stream-safe clips in
 * AudioManager, and a legacy hip_to_be_square entry may be upgraded in place. A shared-music
 * component keeps synced dancers on one track: only the voice nearest the AudioListener stays
 * audible, voices are seeked to the speaker's sample, and mutes set elsewhere are kept. Destroying
 * the plugin restores the mutes and removes its patch. Dancers builds each group scene, and Seek
 * is reached by reflection because it is private.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TooManyEmotes;
using TooManyEmotes.Audio;
using UnityEngine;
using Xunit;

namespace Dancing.Tests;

public class MusicTests : Host
{
    /// <summary>
    /// A shipped 1 s track of 8000 samples in 2 channels at 8000 Hz, as the first test asserts.
    /// </summary>
    private static readonly string Tone = Path.Combine(AppContext.BaseDirectory, "data", "tone.ogg");

    [Fact]
    public void RegistersStandardAndStreamSafeSoundtracks()
    {
        Bundle("a.dancebundle", "free_step 4 humanoid");
        // The plain .ogg is the standard track and .safe.ogg the stream-safe one; each goes to its
        // own dictionary and list, and both count in loadedAudioClips.
        File.Copy(Tone, Path.Combine(Dances, "free_step.ogg"));
        File.Copy(Tone, Path.Combine(Dances, "free_step.safe.ogg"));
        Start();

        var standard = AudioManager.audioClipsDictDmca["free_step"];
        var safe = AudioManager.audioClipsDictDmcaFree["free_step"];
        Assert.NotSame(standard, safe);
        Assert.Equal((8000, 2, 8000, "free_step"), (standard.samples, standard.channels, standard.frequency, standard.name));
        Assert.Equal(new[] { standard }, AudioManager.loadedAudioClipsDmca);
        Assert.Equal(new[] { safe }, AudioManager.loadedAudioClipsDmcaFree);
        Assert.Equal(2, AudioManager.loadedAudioClips.Count);
        Assert.False(Emote("free_step").isBoomboxAudio);
    }

    [Fact]
    public void RejectsAnUndecodableTrackAndSkipsAKnownOne()
    {
        Bundle("a.dancebundle", "free_step 4 humanoid", "known 4 humanoid");
        File.WriteAllText(Path.Combine(Dances, "free_step.ogg"), "not Ogg Vorbis");
        File.Copy(Tone, Path.Combine(Dances, "known.ogg"));
        // A clip already registered under the same name in the stream-safe dictionary makes the
        // plugin skip known.ogg: the existing clip stays and no standard clip is added.
        var existing = new AudioClip(10, 1, 10, AudioDataLoadState.Loaded) { name = "known" };
        AudioManager.audioClipsDictDmcaFree["known"] = existing;
        Start();

        Assert.Contains("Could not register soundtrack " + Path.Combine(Dances, "free_step.ogg"), Log.ToString());
        Assert.False(AudioManager.AudioExists("free_step"));
        // Neither track ends up loaded: one fails to decode and the other is skipped.
        Assert.Empty(AudioManager.loadedAudioClips);
        Assert.Same(existing, AudioManager.audioClipsDictDmcaFree["known"]);
        Assert.Empty(AudioManager.audioClipsDictDmca);
    }

    [Theory]
    [InlineData(null, null, true)]
    [InlineData("1.0.1", null, false)]
    [InlineData(null, "local.dancing.other", false)]
    public void UpgradesTheLegacyHipEntryInPlace(string version, string owner, bool upgraded)
    {
        Chainloader.Load(typeof(HipToBeSquare.DancePlugin), "HipToBeSquare.dll");
        var info = Chainloader.PluginInfos["local.hiptobesquare"];
        // Either a non-default version or a different plugin instance on the legacy entry prevents
        // the upgrade; the owner string only has to be non-null.
        if (version != null)
            info.Metadata = new BepInPlugin(info.Metadata.GUID, info.Metadata.Name, version);
        if (owner != null)
            info.Instance = Chainloader.PluginInfos["FlipMods.TooManyEmotes"].Instance;
        var entry = Emote("hip_to_be_square");
        var legacyClip = entry.animationClip;
        Bundle("a.dancebundle", "alpha_move 2 humanoid", "hip_to_be_square 9 humanoid");
        Start();

        // Upgraded or not, the legacy entry object keeps slot 0 and id 0. The upgrade puts the 9 s
        // clip into the custom and complementary lists; otherwise the 8 s legacy clip stays.
        // alpha_move gets id 1 either way.
        Assert.Same(entry, EmotesManager.allUnlockableEmotes[0]);
        Assert.Equal(0, entry.emoteId);
        Assert.Equal(upgraded ? 9f : 8f, entry.animationClip.length);
        Assert.Equal(upgraded, legacyClip != entry.animationClip);
        Assert.Same(entry.animationClip, TooManyEmotes.Plugin.customAnimationClips[0]);
        Assert.Same(entry.animationClip, TooManyEmotes.Plugin.complementaryAnimationClips[0]);
        Assert.Equal(new[] { entry.animationClip, Emote("alpha_move").animationClip }, TooManyEmotes.Plugin.customAnimationClipsHash);
        Assert.Equal(1, Emote("alpha_move").emoteId);
    }

    /// <summary>Three dancers of a 1 s, 8000 Hz track, side by side; the listener stands at the sources' height.</summary>
    private EmoteControllerPlayer[] Dancers(params float[] distances)
    {
        Bundle("a.dancebundle", "free_step 4 humanoid");
        File.Copy(Tone, Path.Combine(Dances, "free_step.ogg"));
        Start();
        // The listener stands at the sources' height, so distances differ only along x.
        new GameObject("Camera").AddComponent<AudioListener>().transform.position = new Vector3(0f, 1.5f, 0f);
        var dancers = Array.ConvertAll(distances, d => Spawn(new Vector3(d, 0f, 0f)));
        // The leader dances for 30 frames before the others sync, so the followers join mid-track.
        dancers[0].PerformEmote(Emote("free_step"));
        Frames.Run(30);
        for (int i = 1; i < dancers.Length; i++)
            dancers[i].SyncWithEmoteController(dancers[0]);
        Frames.Run();
        return dancers;
    }

    private static AudioSource Source(EmoteController dancer) => dancer.personalEmoteAudioSource.audioSource;

    [Fact]
    public void LeavesOnlyTheNearestVoiceAudibleWithStickiness()
    {
        var dancers = Dancers(5f, 6f, 12f);
        // At distances 5, 6 and 12 only the nearest dancer is heard, and the muted voices still
        // play at the leader's sample.
        Assert.Equal(new[] { false, true, true }, Array.ConvertAll(dancers, d => Source(d).mute));
        Assert.Equal(Source(dancers[0]).timeSamples, Source(dancers[2]).timeSamples);

        // Moving from 6 to 4.8 puts dancer 1 just 0.2 nearer than dancer 0, which is not enough to
        // take over; at 4.7, 0.3 nearer, it does.
        dancers[1].transform.position = new Vector3(4.8f, 0f, 0f);
        Frames.Run();
        Assert.False(Source(dancers[0]).mute);
        Assert.True(Source(dancers[1]).mute);

        dancers[1].transform.position = new Vector3(4.7f, 0f, 0f);
        Frames.Run();
        Assert.True(Source(dancers[0]).mute);
        Assert.False(Source(dancers[1]).mute);
    }

    [Fact]
    public void SeeksAVoiceThatComesIntoRangeToTheSpeaker()
    {
        var dancers = Dancers(2f, 30f);
        var far = Source(dancers[1]);
        // At 30 units the far voice is left unmuted, unlike the second voice at 6 in the other
        // tests.
        Assert.False(far.mute);
        far.timeSamples = 100;
        // Moving to 3 brings it into range: it is seeked from sample 100 to the speaker's sample
        // and muted behind the nearer dancer at 2.
        dancers[1].transform.position = new Vector3(3f, 0f, 0f);
        Frames.Run();
        Assert.Equal(Source(dancers[0]).timeSamples, far.timeSamples);
        Assert.True(far.mute);
    }

    [Fact]
    public void AResyncedMutedVoiceStaysInTheMix()
    {
        var dancers = Dancers(2f, 6f);
        Assert.True(Source(dancers[1]).mute);
        // Resyncing a muted voice keeps it in the mix, so when it moves to 1 it takes over from
        // the dancer at 2.
        dancers[1].SyncWithEmoteController(dancers[0]);
        dancers[1].transform.position = new Vector3(1f, 0f, 0f);
        Frames.Run();
        Assert.False(Source(dancers[1]).mute);
        Assert.True(Source(dancers[0]).mute);
    }

    [Theory]
    [InlineData(true, 500)]
    [InlineData(false, 999)]
    public void SeekWrapsALoopAndClampsAOneShot(bool loop, int expected)
    {
        var source = new GameObject("Speaker").AddComponent<AudioSource>();
        source.loop = loop;
        var music = typeof(SharedDanceMusic);
        // Voice is a private nested type whose public fields Source and Clip are set directly;
        // Seek is a private static method taking a voice and a long sample position.
        var voice = Activator.CreateInstance(music.GetNestedType("Voice", BindingFlags.NonPublic));
        voice.GetType().GetField("Source").SetValue(voice, source);
        voice.GetType().GetField("Clip").SetValue(voice, new AudioClip(1000, 1, 1000, AudioDataLoadState.Loaded));
        music.GetMethod("Seek", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { voice, 2500L });
        // The clip has 1000 samples: a looping source wraps 2500 to 500, while a one-shot clamps
        // to the last sample, 999.
        Assert.Equal(expected, source.timeSamples);
    }

    [Fact]
    public void KeepsMutesSetElsewhere()
    {
        var dancers = Dancers(2f, 6f, 8f);
        // Dancer 2 is muted from outside the plugin, and emote audio is muted globally.
        Source(dancers[2]).mute = true;
        AudioManager.muteEmoteAudio = true;
        dancers[0].StopPerformingEmote();
        Frames.Run();
        // After the audible leader stops, neither voice is unmuted while the global mute holds.
        Assert.True(Source(dancers[1]).mute);
        Assert.True(Source(dancers[2]).mute);
        AudioManager.muteEmoteAudio = false;
        dancers[1].personalEmoteAudioSource.UpdateVolume();
        // Once the global mute is lifted, dancer 1 is heard again, but dancer 2's own mute is left
        // alone.
        Assert.False(Source(dancers[1]).mute);
        Assert.True(Source(dancers[2]).mute);
    }

    [Fact]
    public void ResumesAtTheDepartedMembersPosition()
    {
        var dancers = Dancers(2f, 6f);
        int sample = Source(dancers[0]).timeSamples;
        var group = dancers[0].emoteSyncGroup;
        dancers[0].StopPerformingEmote();
        // The sample is handed over at once, without a frame, and the group keeps dancer 1's
        // source as the free_step speaker.
        Assert.Equal(sample, Source(dancers[1]).timeSamples);
        Assert.Same(group, dancers[1].personalEmoteAudioSource.currentEmoteSyncGroup);
        Assert.Same(dancers[1].personalEmoteAudioSource, group.currentEmoteAudioSources[Emote("free_step")]);
    }

    [Fact]
    public void DisposeUnmutesAndUnpatches()
    {
        var dancers = Dancers(2f, 6f);
        Assert.True(Source(dancers[1]).mute);
        UnityEngine.Object.Destroy(Plugin.gameObject);
        Frames.Run();
        // Destroying the plugin unmutes the voice it had muted and removes the sharedmusic patch.
        Assert.False(Source(dancers[1]).mute);
        Assert.False(Patched("local.dancing.sharedmusic"));
    }
}
