/*
 * Stand-in for the TooManyEmotes emote mod: not its code, written from the calls src/ makes. Its
 * Plugin sets up the emote catalogue, the audio caches and a humanoid skeleton prefab in Awake.
 * Controllers perform and sync emotes, advance the animation time each frame and carry a metarig
 * and a humanoid skeleton with the named bones. A controller's personal EmoteAudioSource plays the
 * emote's soundtrack from AudioManager; syncing with another controller joins its EmoteSyncGroup,
 * and a member leaving hands the group's audio to one that stays. Methods the plug-in patches are
 * kept from being inlined, so the patches take effect.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using TooManyEmotes.Audio;
using TooManyEmotes.Config;
using TooManyEmotes.Patches;
using UnityEngine;

namespace TooManyEmotes
{
    public class UnlockableEmote
    {
        public int emoteId;
        public string emoteName;
        public string displayName;
        public AnimationClip animationClip;
        public AnimationClip transitionsToClip;
        public bool canSyncEmote;
        public bool complementary;
        public bool canMoveWhileEmoting;
        public bool isBoomboxAudio;
    }

    public static class EmotesManager
    {
        public static List<UnlockableEmote> allUnlockableEmotes;
        public static Dictionary<string, UnlockableEmote> allUnlockableEmotesDict;
        public static List<UnlockableEmote> complementaryEmotes;
        public static HashSet<int> blacklistedEmoteIds;
        internal static List<UnlockableEmote> complementaryEmotesDefault;
    }

    [BepInPlugin("FlipMods.TooManyEmotes", "TooManyEmotes", "2.3.17")]
    public class Plugin : BaseUnityPlugin
    {
        public static List<AnimationClip> customAnimationClips;
        public static HashSet<AnimationClip> customAnimationClipsHash;
        public static List<AnimationClip> complementaryAnimationClips;
        public static GameObject humanoidSkeletonPrefab;

        /// <summary>Bone, parent and local position in metres, for a dancer facing +Z.</summary>
        private static readonly (string Bone, string Parent, Vector3 Position)[] bones =
        {
            ("spine", null, new Vector3(0f, 0.95f, 0f)),
            ("spine.004", "spine", new Vector3(0f, 0.65f, 0.02f)),
            ("arm.L_upper", "spine", new Vector3(-0.18f, 0.45f, 0f)),
            ("arm.R_upper", "spine", new Vector3(0.18f, 0.45f, 0f)),
            ("hand.L", "arm.L_upper", new Vector3(-0.05f, -0.5f, 0.05f)),
            ("hand.R", "arm.R_upper", new Vector3(0.05f, -0.5f, 0.05f)),
            ("finger1.L.001", "hand.L", new Vector3(0.02f, -0.06f, 0.04f)),
            ("finger2.L.001", "hand.L", new Vector3(0f, -0.09f, 0.01f)),
            ("shin.L", "spine", new Vector3(-0.1f, -0.5f, 0f)),
            ("shin.R", "spine", new Vector3(0.1f, -0.5f, 0f)),
            ("toe.L", "shin.L", new Vector3(0f, -0.42f, 0.12f)),
            ("toe.R", "shin.R", new Vector3(0f, -0.42f, 0.12f))
        };

        private void Awake()
        {
            EmotesManager.allUnlockableEmotes = new List<UnlockableEmote>();
            EmotesManager.allUnlockableEmotesDict = new Dictionary<string, UnlockableEmote>();
            EmotesManager.complementaryEmotes = new List<UnlockableEmote>();
            EmotesManager.complementaryEmotesDefault = new List<UnlockableEmote>();
            EmotesManager.blacklistedEmoteIds = new HashSet<int>();
            customAnimationClips = new List<AnimationClip>();
            customAnimationClipsHash = new HashSet<AnimationClip>();
            complementaryAnimationClips = new List<AnimationClip>();
            ConfigSettings.blacklistedEmoteNames = new List<string>();
            AudioManager.Initialize();
            humanoidSkeletonPrefab = BuildSkeleton("HumanoidSkeleton", null);
            Logger.LogInfo("Emote catalogue ready.");
        }

        internal static GameObject BuildSkeleton(string name, Transform parent)
        {
            var root = new GameObject(name);
            root.transform.SetParent(parent, false);
            var made = new Dictionary<string, Transform>();
            foreach (var (bone, boneParent, position) in bones)
            {
                var node = new GameObject(bone).transform;
                node.SetParent(boneParent == null ? root.transform : made[boneParent], false);
                node.localPosition = position;
                made[bone] = node;
            }
            return root;
        }
    }

    public class EmoteController : MonoBehaviour
    {
        private static ulong nextId;
        public ulong emoteControllerId;
        public bool isSimpleEmoteController;
        public Transform metarig;
        public Transform humanoidSkeleton;
        public UnlockableEmote performingEmote;
        public bool isPerformingEmote;
        public float currentAnimationTimeNormalized;
        public EmoteAudioSource personalEmoteAudioSource;
        public EmoteSyncGroup emoteSyncGroup;

        protected virtual void Awake()
        {
            emoteControllerId = nextId++;
            metarig = Plugin.BuildSkeleton("metarig", transform).transform;
            humanoidSkeleton = Plugin.BuildSkeleton("HumanoidSkeleton", transform).transform;
            var audio = new GameObject("EmoteAudioSource");
            audio.transform.SetParent(transform, false);
            audio.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            personalEmoteAudioSource = audio.AddComponent<EmoteAudioSource>();
        }

        /// <summary>Advances the normalized animation time, wrapping at the end of the clip.</summary>
        protected virtual void LateUpdate()
        {
            if (isPerformingEmote && performingEmote.animationClip.length > 0f)
                currentAnimationTimeNormalized = Mathf.Repeat(
                    currentAnimationTimeNormalized + Time.deltaTime / performingEmote.animationClip.length, 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PerformEmote(UnlockableEmote emote)
        {
            if (emote == null || !emote.animationClip)
                return false;
            emoteSyncGroup?.RemoveFromEmoteSyncGroup(this);
            Begin(emote, 0f);
            if (personalEmoteAudioSource)
                personalEmoteAudioSource.SyncWithEmoteControllerAudio(this);
            return true;
        }

        /// <summary>Joins the other controller's sync group, making one when it has none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SyncWithEmoteController(EmoteController emoteController)
        {
            if (!emoteController || emoteController == this || !emoteController.isPerformingEmote)
                return false;
            emoteSyncGroup?.RemoveFromEmoteSyncGroup(this);
            var group = emoteController.emoteSyncGroup ?? new EmoteSyncGroup(emoteController);
            group.syncGroup.Add(this);
            emoteSyncGroup = group;
            Begin(emoteController.performingEmote, emoteController.currentAnimationTimeNormalized);
            if (personalEmoteAudioSource)
                personalEmoteAudioSource.SyncWithEmoteController(emoteController);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopPerformingEmote()
        {
            if (!isPerformingEmote)
                return;
            emoteSyncGroup?.RemoveFromEmoteSyncGroup(this);
            if (personalEmoteAudioSource)
                personalEmoteAudioSource.StopAudio();
            ResetPerformingEmote();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetPerformingEmote()
        {
            performingEmote = null;
            isPerformingEmote = false;
            currentAnimationTimeNormalized = 0f;
        }

        /// <summary>End paths that the plug-in's hooks watch; the stand-in has nothing to do there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnDisable()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnDestroy()
        {
        }

        private void Begin(UnlockableEmote emote, float time)
        {
            performingEmote = emote;
            isPerformingEmote = true;
            currentAnimationTimeNormalized = time;
        }
    }

    public class EmoteControllerPlayer : EmoteController
    {
        public bool isLocalPlayer;
        private Transform cameraContainerTarget;
        private Transform cameraContainerLerp;

        /// <summary>
        /// Makes this the local player: the emote camera pivot sits under it at head height, with
        /// the camera target behind it, and the camera container follows that target.
        /// </summary>
        public void InitializeLocalPlayer()
        {
            isLocalPlayer = true;
            var pivot = ThirdPersonEmoteController.emoteCameraPivot = new GameObject("EmoteCameraPivot").transform;
            pivot.SetParent(transform, false);
            pivot.localPosition = new Vector3(0f, 1.6f, 0f);
            cameraContainerTarget = new GameObject("CameraContainerTarget").transform;
            cameraContainerTarget.SetParent(pivot, false);
            cameraContainerTarget.localPosition = new Vector3(0f, 0f, -2.5f);
            cameraContainerLerp = new GameObject("CameraContainerLerp").transform;
            cameraContainerLerp.SetParent(transform, false);
            var container = ThirdPersonEmoteController.localPlayerCameraContainer = new GameObject("CameraContainer").transform;
            container.SetPositionAndRotation(cameraContainerTarget.position, cameraContainerTarget.rotation);
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
            if (isLocalPlayer && isPerformingEmote)
                TranslateAnimation();
        }

        /// <summary>Moves the camera container onto the camera target.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TranslateAnimation()
        {
            var container = ThirdPersonEmoteController.localPlayerCameraContainer;
            if (container && cameraContainerTarget)
                container.SetPositionAndRotation(cameraContainerTarget.position, cameraContainerTarget.rotation);
        }
    }

    public class EmoteSyncGroup
    {
        public List<EmoteController> syncGroup = new();
        /// <summary>Per emote, the member's source that the group's audio follows.</summary>
        public Dictionary<UnlockableEmote, EmoteAudioSource> currentEmoteAudioSources = new();

        public EmoteSyncGroup(EmoteController leader)
        {
            syncGroup.Add(leader);
            leader.emoteSyncGroup = this;
            var source = leader.personalEmoteAudioSource;
            if (source && source.isPlayingAudio)
            {
                currentEmoteAudioSources[leader.performingEmote] = source;
                source.AddToEmoteSyncGroup(this);
            }
        }

        /// <summary>
        /// When the leaver's source was the group's audio, a remaining member performing the same
        /// emote starts its own audio and becomes the group's source.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveFromEmoteSyncGroup(EmoteController emoteController)
        {
            if (!syncGroup.Remove(emoteController))
                return;
            emoteController.emoteSyncGroup = null;
            var emote = emoteController.performingEmote;
            var source = emoteController.personalEmoteAudioSource;
            if (source && source.currentEmoteSyncGroup == this)
                source.currentEmoteSyncGroup = null;
            if (emote == null || !currentEmoteAudioSources.TryGetValue(emote, out var current) || current != source)
                return;
            currentEmoteAudioSources.Remove(emote);
            var heir = syncGroup.FirstOrDefault(m => m && m.performingEmote == emote && m.personalEmoteAudioSource);
            if (heir == null)
                return;
            currentEmoteAudioSources[emote] = heir.personalEmoteAudioSource;
            heir.personalEmoteAudioSource.SyncWithEmoteControllerAudio(heir);
        }
    }

    public class EmoteAudioSource : MonoBehaviour
    {
        public AudioSource audioSource;
        /// <summary>The loop part of a two-part track; the stand-in plays one-part tracks only.</summary>
        public AudioSource audioLoopSource;
        public bool isPlayingAudio;
        public EmoteSyncGroup currentEmoteSyncGroup;

        private void Awake()
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.spatialBlend = 1f;
            audioSource.maxDistance = 20f;
        }

        /// <summary>Plays the controller's emote soundtrack from the start, outside any group.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SyncWithEmoteControllerAudio(EmoteController emoteController) => PlayOwn(emoteController);

        /// <summary>Plays the group's track from where the group's source is.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SyncWithEmoteSyncGroup(EmoteSyncGroup emoteSyncGroup) => Join(emoteSyncGroup);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SyncWithEmoteController(EmoteController emoteController) =>
            emoteController.emoteSyncGroup != null ? Join(emoteController.emoteSyncGroup) : PlayOwn(emoteController);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopAudio()
        {
            audioSource.Stop();
            audioSource.clip = null;
            isPlayingAudio = false;
            currentEmoteSyncGroup = null;
        }

        /// <summary>Mutes for the global emote mute, and a DMCA track in DMCA-free mode.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateVolume()
        {
            if (audioSource.clip)
                audioSource.mute = AudioManager.muteEmoteAudio
                    || (AudioManager.dmcaFreeMode && AudioManager.IsClipDMCA(audioSource.clip));
        }

        public void AddToEmoteSyncGroup(EmoteSyncGroup emoteSyncGroup) => currentEmoteSyncGroup = emoteSyncGroup;

        private bool PlayOwn(EmoteController emoteController)
        {
            var clip = emoteController ? AudioManager.ClipFor(emoteController.performingEmote) : null;
            if (!clip)
                return false;
            currentEmoteSyncGroup = null;
            Play(clip, 0);
            return true;
        }

        private bool Join(EmoteSyncGroup group)
        {
            var owner = GetComponentInParent<EmoteController>();
            var emote = owner ? owner.performingEmote : null;
            if (emote == null)
                return false;
            if (group.currentEmoteAudioSources.TryGetValue(emote, out var current) && current && current.isPlayingAudio)
                Play(current.audioSource.clip, current.audioSource.timeSamples);
            else if (PlayOwn(owner))
                group.currentEmoteAudioSources[emote] = this;
            else
                return false;
            AddToEmoteSyncGroup(group);
            return true;
        }

        private void Play(AudioClip clip, int sample)
        {
            audioSource.clip = clip;
            audioSource.loop = true;
            audioSource.Play();
            audioSource.timeSamples = sample;
            isPlayingAudio = true;
            UpdateVolume();
        }
    }

    /// <summary>A boombox's audio source; the stand-in has no boomboxes.</summary>
    public class EmoteAudioPlayer : EmoteAudioSource
    {
    }
}

namespace TooManyEmotes.Audio
{
    public static class AudioManager
    {
        public static bool muteEmoteAudio;
        public static bool dmcaFreeMode;
        internal static Dictionary<string, AudioClip> audioClipsDictDmca = new();
        internal static Dictionary<string, AudioClip> audioClipsDictDmcaFree = new();
        internal static HashSet<AudioClip> loadedAudioClipsDmca = new();
        internal static HashSet<AudioClip> loadedAudioClipsDmcaFree = new();
        internal static HashSet<AudioClip> loadedAudioClips = new();

        internal static void Initialize()
        {
            audioClipsDictDmca = new Dictionary<string, AudioClip>();
            audioClipsDictDmcaFree = new Dictionary<string, AudioClip>();
            loadedAudioClipsDmca = new HashSet<AudioClip>();
            loadedAudioClipsDmcaFree = new HashSet<AudioClip>();
            loadedAudioClips = new HashSet<AudioClip>();
        }

        public static bool AudioExists(string name) =>
            audioClipsDictDmca.ContainsKey(name) || audioClipsDictDmcaFree.ContainsKey(name);

        public static bool IsClipDMCA(AudioClip clip) => loadedAudioClipsDmca.Contains(clip);

        /// <summary>The emote's track: the stream-safe one first in DMCA-free mode, else the standard one.</summary>
        internal static AudioClip ClipFor(UnlockableEmote emote)
        {
            if (emote == null)
                return null;
            var first = dmcaFreeMode ? audioClipsDictDmcaFree : audioClipsDictDmca;
            var second = dmcaFreeMode ? audioClipsDictDmca : audioClipsDictDmcaFree;
            return first.TryGetValue(emote.emoteName, out var clip) || second.TryGetValue(emote.emoteName, out clip) ? clip : null;
        }
    }
}

namespace TooManyEmotes.Config
{
    public static class ConfigSettings
    {
        public static List<string> blacklistedEmoteNames = new();
    }
}

namespace TooManyEmotes.Patches
{
    public static class ThirdPersonEmoteController
    {
        public static bool firstPersonEmotesEnabled;
        internal static Transform emoteCameraPivot;
        public static Transform localPlayerCameraContainer { get; internal set; }
    }
}

namespace TooManyEmotes.UI
{
    public static class AnimationPreviewer
    {
        public static int renderLayer = 23;
    }
}
