/*
 * Hooks TooManyEmotes audio calls through Harmony to track each player's personal emote audio
 * source that plays a registered clip as a voice of that clip's track. Play, stop and volume hooks
 * add or remove voices and run Tick, which finds an active AudioListener and measures each voice's
 * distance. Mix then leaves only the nearest in-range voice audible and mutes the others, seeking
 * newly audible voices to the current speaker's sample so they stay aligned. Sync-group leave
 * hooks carry playback position across a group member's departure. The static active instance is
 * the only link from the static hooks to the instance state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TooManyEmotes;
using TooManyEmotes.Audio;
using UnityEngine;

namespace Dancing;

/// <summary>
/// When several personal audio sources play the same registered track, lets only the nearest
/// dancer be heard and keeps the others on a shared timeline.
/// </summary>
internal sealed class SharedDanceMusic : IDisposable
{
    /// <summary>
    /// Hooks do nothing while this is null; it is set only once every patch has succeeded.
    /// </summary>
    private static SharedDanceMusic active;

    private readonly Harmony hooks = new("local.dancing.sharedmusic." + Guid.NewGuid());
    /// <summary>
    /// One track per registered clip; voices are matched by the clip their source holds.
    /// </summary>
    private readonly Dictionary<AudioClip, Track> tracks = new();
    private readonly HashSet<UnlockableEmote> registeredEmotes = new();
    /// <summary>
    /// Keyed by personal audio source so each source has at most one voice.
    /// </summary>
    private readonly Dictionary<EmoteAudioSource, Voice> playing = new();
    /// <summary>
    /// Position captured while a sync group loses the member whose audio it was using, read by
    /// AfterPlay calls made during that leave.
    /// </summary>
    private Handoff handoff;
    private AudioListener listener;

    /// <summary>
    /// If any patch fails, Dispose removes the patches already applied before the exception is
    /// rethrown.
    /// </summary>
    internal SharedDanceMusic()
    {
        try
        {
            var source = typeof(EmoteAudioSource);
            var afterPlay = new HarmonyMethod(typeof(SharedDanceMusic), nameof(AfterPlay));
            foreach (var method in new[]
                     {
                         nameof(EmoteAudioSource.SyncWithEmoteControllerAudio),
                         nameof(EmoteAudioSource.SyncWithEmoteSyncGroup),
                         nameof(EmoteAudioSource.SyncWithEmoteController)
                     })
            {
                hooks.Patch(AccessTools.DeclaredMethod(source, method), postfix: afterPlay);
            }
            hooks.Patch(AccessTools.DeclaredMethod(source, nameof(EmoteAudioSource.StopAudio)),
                prefix: new HarmonyMethod(typeof(SharedDanceMusic), nameof(BeforeStop)),
                postfix: new HarmonyMethod(typeof(SharedDanceMusic), nameof(AfterStop)));
            hooks.Patch(AccessTools.DeclaredMethod(source, nameof(EmoteAudioSource.UpdateVolume)),
                postfix: new HarmonyMethod(typeof(SharedDanceMusic), nameof(AfterVolume)));
            hooks.Patch(AccessTools.DeclaredMethod(typeof(EmoteSyncGroup),
                    nameof(EmoteSyncGroup.RemoveFromEmoteSyncGroup)),
                prefix: new HarmonyMethod(typeof(SharedDanceMusic), nameof(BeforeGroupLeave)),
                finalizer: new HarmonyMethod(typeof(SharedDanceMusic), nameof(AfterGroupLeave)));
            active = this;
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Registering the same clip again replaces its track.
    /// </summary>
    internal void Register(UnlockableEmote emote, AudioClip clip)
    {
        registeredEmotes.Add(emote);
        tracks[clip] = new Track { Emote = emote };
    }

    /// <summary>
    /// Removing before StopAudio runs lets Suppress unmute while the source still holds the voice's
    /// clip; after the stop that clip check could fail.
    /// </summary>
    private static void BeforeStop(EmoteAudioSource __instance)
    {
        if (active == null)
        {
            return;
        }
        if (active.playing.TryGetValue(__instance, out var voice))
        {
            active.Remove(voice);
        }
    }

    /// <summary>
    /// Postfix on all three sync methods, so a voice is rebuilt whenever a source starts or resyncs
    /// audio.
    /// </summary>
    private static void AfterPlay(EmoteAudioSource __instance, bool __result)
    {
        if (active == null || __instance is EmoteAudioPlayer)
        {
            return;
        }
        if (active.playing.TryGetValue(__instance, out var voice))
        {
            // Keep the voice when the call reported false but the same clip is still playing.
            if (!__result && __instance.isPlayingAudio && voice.Source
                && voice.Source.clip == voice.Clip)
            {
                return;
            }
            active.Remove(voice);
        }
        if (!__result)
        {
            return;
        }
        // The loop source wins when it has a clip.
        var source = __instance.audioLoopSource && __instance.audioLoopSource.clip
            ? __instance.audioLoopSource : __instance.audioSource;
        if (source == null || source.clip == null || !active.tracks.TryGetValue(source.clip, out var track))
        {
            return;
        }
        var owner = __instance.GetComponentInParent<EmoteControllerPlayer>();
        // Only the player's own personal source, playing the track's emote, becomes a voice.
        if (owner == null || !ReferenceEquals(owner.performingEmote, track.Emote)
            || owner.personalEmoteAudioSource != __instance)
        {
            return;
        }
        var newVoice = new Voice { Personal = __instance, Source = source, Clip = source.clip, Track = track };
        active.playing.Add(__instance, newVoice);
        track.Voices.Add(newVoice);
        var prior = active.handoff;
        if (prior != null && prior.Clip == newVoice.Clip
            && ReferenceEquals(prior.Group, owner.emoteSyncGroup))
        {
            // Resume where the departed member's audio was: sample 44100 plus 0.5 s at 44100 Hz
            // gives 66150.
            var elapsed = Math.Max(0.0, AudioSettings.dspTime - prior.DspTime);
            var sample = prior.Sample + (long)(elapsed * newVoice.Clip.frequency);
            Seek(newVoice, sample);
        }
        active.Tick();
    }

    private static void AfterStop()
    {
        if (active != null)
        {
            active.Tick();
        }
    }

    /// <summary>
    /// A volume update can rewrite mute, so the flag is cleared and suppression reapplied; a
    /// still-suppressed, now unmuted source is muted again.
    /// </summary>
    private static void AfterVolume(EmoteAudioSource __instance)
    {
        if (active == null)
        {
            return;
        }
        // Reapply the mix suppression after the volume update.
        if (!active.playing.TryGetValue(__instance, out var voice))
        {
            return;
        }
        voice.MutedByMix = false;
        Suppress(voice, voice.Suppressed);
    }

    /// <summary>
    /// The outer handoff is saved in __state so nested leaves restore it afterwards.
    /// </summary>
    private static void BeforeGroupLeave(EmoteSyncGroup __instance, EmoteController emoteController,
                                         out Handoff __state)
    {
        __state = active == null ? null : active.handoff;
        if (active == null)
        {
            return;
        }
        active.handoff = null;
        // A handoff is made only when at least two members remain in play and the group's source
        // for this registered emote is the leaver's own personal source.
        if (__instance.syncGroup == null || __instance.syncGroup.Count < 2 || !emoteController
            || !active.registeredEmotes.Contains(emoteController.performingEmote)
            || __instance.currentEmoteAudioSources == null
            || !__instance.currentEmoteAudioSources.TryGetValue(emoteController.performingEmote, out var source)
            || source == null || source != emoteController.personalEmoteAudioSource)
        {
            return;
        }
        var next = active.handoff = new Handoff
        {
            Group = __instance,
            Emote = emoteController.performingEmote
        };
        if (active.playing.TryGetValue(source, out var voice)
            && voice.Source && voice.Source.isPlaying)
        {
            next.Clip = voice.Clip;
            next.Sample = voice.Source.timeSamples;
            next.DspTime = AudioSettings.dspTime;
        }
    }

    /// <summary>
    /// The finalizer restores the outer handoff and, if the group's source for the emote is now in
    /// no group, puts it back in the group and refreshes its volume.
    /// </summary>
    private static void AfterGroupLeave(Handoff __state, Exception __exception)
    {
        if (active == null)
        {
            return;
        }
        var next = active.handoff;
        active.handoff = __state;
        if (__exception != null || next == null || next.Group.currentEmoteAudioSources == null
            || !next.Group.currentEmoteAudioSources.TryGetValue(next.Emote, out var source)
            || source == null || source.currentEmoteSyncGroup != null)
        {
            return;
        }
        var owner = source.GetComponentInParent<EmoteControllerPlayer>();
        if (owner == null || owner.personalEmoteAudioSource != source
            || !ReferenceEquals(owner.emoteSyncGroup, next.Group)
            || !ReferenceEquals(owner.performingEmote, next.Emote))
        {
            return;
        }
        source.AddToEmoteSyncGroup(next.Group);
        source.UpdateVolume();
    }

    internal void Tick()
    {
        if (playing.Count == 0)
        {
            return;
        }
        if (listener == null || !listener.isActiveAndEnabled)
        {
            listener = null;
            // The first active listener is cached until it becomes inactive.
            foreach (var candidate in UnityEngine.Object.FindObjectsOfType<AudioListener>())
            {
                if (candidate.isActiveAndEnabled)
                {
                    listener = candidate;
                    break;
                }
            }
        }
        if (listener)
        {
            TickAt(listener.transform.position);
        }
    }

    internal void TickAt(Vector3 position)
    {
        if (playing.Count == 0 || AudioListener.pause)
        {
            return;
        }
        foreach (var track in tracks.Values)
        {
            if (track.Voices.Count == 0)
            {
                continue;
            }
            // Backwards because Remove deletes from this list.
            for (var i = track.Voices.Count - 1; i >= 0; i--)
            {
                var voice = track.Voices[i];
                if (!voice.Personal || !voice.Personal.isPlayingAudio || !voice.Source
                    || voice.Source.clip != voice.Clip)
                {
                    Remove(voice);
                    continue;
                }
                var source = voice.Source;
                voice.Distance = Vector3.Distance(source.transform.position, position);
                // A voice counts as in range when 2D or within maxDistance, and either unmuted or
                // muted only by this mix or the global emote mute.
                voice.InRange = source.isActiveAndEnabled && source.isPlaying
                                && (source.spatialBlend < 0.001f || voice.Distance < source.maxDistance)
                                && (!source.mute || voice.MutedByMix
                                    || AudioManager.muteEmoteAudio);
            }
            Mix(track);
        }
    }

    /// <summary>
    /// Chooses the audible voice and the timing reference. The previous speaker is kept unless
    /// another voice is more than 0.25 closer: at 5.0, a rival at 4.8 leaves it, one at 4.7 takes
    /// over.
    /// </summary>
    private static void Mix(Track track)
    {
        var prior = track.Speaker;
        var sticky = prior != null && prior.InRange ? prior : null;
        Voice nearest = null, queued = null;
        foreach (var voice in track.Voices)
        {
            if (!voice.InRange)
            {
                continue;
            }
            if (nearest == null || voice.Distance < nearest.Distance)
            {
                nearest = voice;
            }
            if (queued == null && voice.WasInRange)
            {
                queued = voice;
            }
        }
        if (nearest != null && sticky != null && sticky.Distance <= nearest.Distance + 0.25f)
        {
            nearest = sticky;
        }
        // Align the others to the voice heard last, else to one that was already in range.
        var speaker = sticky ?? queued;
        if (speaker == null)
        {
            foreach (var voice in track.Voices)
            {
                if (voice.InRange)
                {
                    speaker = voice;
                    break;
                }
            }
        }
        foreach (var voice in track.Voices)
        {
            // Voices that just entered range, or that have just become the nearest, are seeked to
            // the speaker's sample.
            if (voice.InRange && voice != speaker
                && (!voice.WasInRange || (voice == nearest && voice != prior)))
            {
                Seek(voice, speaker.Source.timeSamples);
            }
            Suppress(voice, voice.InRange && voice != nearest);
            voice.WasInRange = voice.InRange;
        }
        track.Speaker = nearest;
    }

    /// <summary>
    /// Looping clips wrap and others clamp: length 1000 and sample 2500 give 500 looping, 999
    /// otherwise.
    /// </summary>
    private static void Seek(Voice voice, long sample)
    {
        var length = voice.Clip.samples;
        if (length <= 0)
        {
            return;
        }
        var target = voice.Source.loop ? (int)(sample % length) : (int)Math.Min(sample, length - 1L);
        voice.Source.timeSamples = target;
    }

    /// <summary>
    /// Mutes only a source not already muted and marks it, so unmuting never undoes mutes set
    /// elsewhere; unmuting reapplies the global emote mute and the DMCA-free rule.
    /// </summary>
    private static void Suppress(Voice voice, bool suppress)
    {
        voice.Suppressed = suppress;
        if (!voice.Source || voice.Source.clip != voice.Clip)
        {
            return;
        }
        if (suppress && !voice.Source.mute)
        {
            voice.Source.mute = true;
            voice.MutedByMix = true;
        }
        else if (!suppress && voice.MutedByMix)
        {
            voice.Source.mute = AudioManager.muteEmoteAudio
                || (AudioManager.dmcaFreeMode && AudioManager.IsClipDMCA(voice.Clip));
            voice.MutedByMix = false;
        }
    }

    /// <summary>
    /// Unmuted first so a dropped voice does not stay silent.
    /// </summary>
    private void Remove(Voice voice)
    {
        Suppress(voice, false);
        voice.Track.Voices.Remove(voice);
        if (ReferenceEquals(voice.Track.Speaker, voice))
        {
            voice.Track.Speaker = null;
        }
        playing.Remove(voice.Personal);
    }

    /// <summary>
    /// Voices are unmuted after unpatching, and all state is cleared.
    /// </summary>
    public void Dispose()
    {
        if (ReferenceEquals(active, this))
        {
            active = null;
        }
        hooks.UnpatchSelf();
        foreach (var voice in playing.Values)
        {
            Suppress(voice, false);
        }
        playing.Clear();
        tracks.Clear();
        registeredEmotes.Clear();
    }

    private sealed class Track
    {
        public UnlockableEmote Emote;
        /// <summary>
        /// The voice left audible by the last Mix.
        /// </summary>
        public Voice Speaker;
        public readonly List<Voice> Voices = new();
    }

    private sealed class Voice
    {
        public EmoteAudioSource Personal;
        public AudioSource Source;
        public AudioClip Clip;
        public Track Track;
        /// <summary>
        /// WasInRange holds the previous tick's InRange; MutedByMix marks a mute this class set.
        /// </summary>
        public bool InRange, WasInRange, Suppressed, MutedByMix;
        public float Distance;
    }

    private sealed class Handoff
    {
        public EmoteSyncGroup Group;
        public UnlockableEmote Emote;
        public AudioClip Clip;
        /// <summary>
        /// Playback sample of the departing voice, paired with DspTime to extrapolate the position
        /// later.
        /// </summary>
        public int Sample;
        public double DspTime;
    }
}
