/*
 * Scans a Dances folder beside the plugin assembly for .dancebundle asset bundles and adds every
 * usable humanoid animation clip to TooManyEmotes' static catalogue as a complementary emote.
 * Awake drives the flow: it confirms the catalogue collections exist, loads bundles in a fixed
 * sorted order, then registers the held-back special dances last and attaches a helper object to
 * several of them. Ogg soundtracks beside a bundle are decoded by coroutines and written into the
 * audio manager's private caches, which are reached through reflection. A matching legacy
 * hip_to_be_square entry can be swapped in place instead of being skipped as a duplicate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TooManyEmotes;
using UnityEngine;
using UnityEngine.Networking;

namespace Dancing {
    [BepInPlugin("local.dancing", "Dancing", "1.6.0")]
    [BepInDependency("FlipMods.TooManyEmotes", "2.3.17")]
    [BepInDependency("local.hiptobesquare", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class DancePlugin : BaseUnityPlugin {
        /// <summary>
        /// TooManyEmotes' non-public static default complementary list, read by reflection in
        /// Awake; RegisterClip appends to it and UpgradeLegacyHip requires the existing entry to be
        /// in it.
        /// </summary>
        private List<UnlockableEmote> defaultEmotes;
        /// <summary>
        /// Emote names whose soundtracks have already been looked for; HashSet.Add returning false
        /// makes LoadSoundtracks do its work once per name, even when several bundles reach the
        /// same emote.
        /// </summary>
        private readonly HashSet<string> checkedSoundtracks = new HashSet<string>(
            StringComparer.Ordinal);
        /// <summary>
        /// Special clips that LoadBundle holds back, keyed by clip name, with the first bundle in
        /// load order winning; Awake registers them only after every bundle has been read.
        /// </summary>
        private readonly Dictionary<string, BundledClip> appended =
            new Dictionary<string, BundledClip>(StringComparer.Ordinal);
        /// <summary>
        /// The order of this array is the order in which held-back dances are registered, so it
        /// fixes their relative emote IDs: with all six present, furret_walk gets the lowest of
        /// these IDs and plague_doctor_dance the highest.
        /// </summary>
        private static readonly string[] appendedIds = {
            "furret_walk", "bouncing_seal", "flower_man_battle_idle",
            "rockefeller_street", "specialist", "plague_doctor_dance"
        };
        /// <summary>
        /// Set after the first successful swap, so at most one legacy entry is replaced per run.
        /// </summary>
        private bool upgradedLegacyHip;
        private FurretCompanion furretCompanion;
        private SealPlayback sealPlayback;
        private FlowerJacket flowerJacket;
        private PlagueProps plagueProps;
        private SharedDanceMusic sharedMusic;

        /// <summary>
        /// Pairs a held-back clip with its bundle path, so its soundtracks and helper assets can
        /// later be found in the bundle's folder.
        /// </summary>
        private sealed class BundledClip {
            public AnimationClip Clip;
            public string BundlePath;
        }

        private void Awake() {
            string directory = Path.Combine(
                Path.GetDirectoryName(Info.Location), "Dances");
            if (!Directory.Exists(directory)) {
                Logger.LogWarning(
                    "No Dances directory next to Dancing.dll. No dances were loaded.");
                return;
            }

            try {
                // The field is non-public static, so it is read by reflection; a missing field or
                // a value of another type leaves defaultEmotes null, which the check below treats
                // as an uninitialized catalogue.
                FieldInfo complementaryField = typeof(EmotesManager).GetField(
                    "complementaryEmotesDefault",
                    BindingFlags.Static | BindingFlags.NonPublic);
                defaultEmotes = complementaryField == null
                    ? null
                    : complementaryField.GetValue(null) as List<UnlockableEmote>;
                // RegisterClip and UpgradeLegacyHip change these seven collections without further
                // null checks, so a single missing one aborts loading before anything is added,
                // and the outer catch logs it.
                if (defaultEmotes == null ||
                        EmotesManager.complementaryEmotes == null ||
                        EmotesManager.allUnlockableEmotes == null ||
                        EmotesManager.allUnlockableEmotesDict == null ||
                        Plugin.customAnimationClips == null ||
                        Plugin.customAnimationClipsHash == null ||
                        Plugin.complementaryAnimationClips == null) {
                    throw new InvalidOperationException(
                        "TooManyEmotes has not initialized its emote catalogue.");
                }
                // Failure here is not fatal: sharedMusic stays null, so LateUpdate skips Tick and
                // LoadSoundtrack skips Register.
                try {
                    sharedMusic = new SharedDanceMusic();
                }
                catch (Exception exception) {
                    Logger.LogWarning(
                        "Could not initialize shared music playback: " +
                        exception);
                }

                // Sorting by the path relative to the Dances folder, with forward slashes and
                // ordinal comparison, makes load order and therefore emote IDs independent of the
                // file system's enumeration order and of the separator character.
                string[] paths = Directory.GetFiles(
                    directory, "*.dancebundle", SearchOption.AllDirectories);
                int count = 0;
                foreach (string path in paths.OrderBy(
                        path => path.Substring(directory.Length + 1)
                            .Replace('\\', '/'),
                        StringComparer.Ordinal)) {
                    count += LoadBundle(path);
                }

                // Iterating the array rather than the dictionary keeps registration in the array's
                // fixed order; IDs missing from every bundle are skipped.
                foreach (string id in appendedIds) {
                    BundledClip appendedClip;
                    if (!appended.TryGetValue(id, out appendedClip)) {
                        continue;
                    }
                    // These IDs come after those of every regular dance registered from the
                    // bundles, because RegisterClip uses the current catalogue length; count
                    // includes them, unlike LoadBundle's return value.
                    UnlockableEmote appendedEmote =
                        RegisterClip(appendedClip.Clip);
                    // Seat rockers intentionally remain locked to their chair;
                    // the other appended dances remain performable while walking.
                    appendedEmote.canMoveWhileEmoting =
                        id != "rockefeller_street" && id != "specialist";
                    count++;
                    LoadSoundtracks(
                        appendedEmote, appendedClip.BundlePath);
                    Logger.LogInfo(
                        "Registered '" + appendedEmote.displayName +
                        "' with emote ID " + appendedEmote.emoteId + ".");
                    // A helper that fails to construct is logged, but its emote stays registered
                    // and the remaining dances still get their helpers.
                    try {
                        // Helpers receive the bundle's folder so they can find their own assets
                        // there; rockefeller_street and specialist get no helper.
                        if (id == "furret_walk") {
                            furretCompanion = new FurretCompanion(
                                appendedEmote,
                                Path.GetDirectoryName(appendedClip.BundlePath));
                        } else if (id == "bouncing_seal") {
                            sealPlayback = new SealPlayback(appendedEmote);
                        } else if (id == "flower_man_battle_idle") {
                            flowerJacket = new FlowerJacket(
                                appendedEmote,
                                Path.GetDirectoryName(appendedClip.BundlePath));
                        } else if (id == "plague_doctor_dance") {
                            plagueProps = new PlagueProps(
                                appendedEmote,
                                Path.GetDirectoryName(appendedClip.BundlePath));
                        }
                    }
                    catch (Exception exception) {
                        Logger.LogError(
                            "Could not initialize " + appendedEmote.displayName +
                            " playback: " + exception);
                    }
                }
                Logger.LogInfo("Registered " + count + " free dance(s).");
            }
            catch (Exception exception) {
                Logger.LogError(exception);
            }
        }

        /// <summary>
        /// Returns how many regular emotes were newly registered from this bundle; upgrades and
        /// held-back clips are not counted. clipsInUse decides how the bundle is unloaded.
        /// </summary>
        private int LoadBundle(string path) {
            AssetBundle bundle = null;
            int result = 0;
            bool clipsInUse = false;
            try {
                bundle = AssetBundle.LoadFromFile(path);
                if (bundle == null) {
                    throw new InvalidDataException(
                        "Unity could not load the bundle.");
                }
                // Grouping by name exposes clips that share a name within one bundle, and the
                // ordinal sort gives a stable ID order inside the bundle.
                var clips = bundle.LoadAllAssets<AnimationClip>()
                    .Where(clip => clip != null &&
                        !string.IsNullOrWhiteSpace(clip.name))
                    .GroupBy(clip => clip.name, StringComparer.Ordinal)
                    .OrderBy(group => group.Key, StringComparer.Ordinal);
                foreach (var group in clips) {
                    // Every clip with an ambiguous name is skipped, not only the later copies.
                    if (group.Count() != 1) {
                        Logger.LogWarning(
                            "Skipping ambiguous clip name '" + group.Key +
                            "' in " + path);
                        continue;
                    }
                    AnimationClip clip = group.First();
                    // Rejects clips that are not humanoid or have zero or negative length.
                    if (!clip.isHumanMotion || clip.length <= 0f) {
                        Logger.LogWarning(
                            "Skipping '" + clip.name + "': expected a " +
                            "humanoid clip with positive duration.");
                        continue;
                    }
                    UnlockableEmote existing;
                    // The name is already known, from TooManyEmotes or an earlier bundle; only the
                    // legacy upgrade may reuse it. Held-back clips are not in this dictionary yet,
                    // so a repeated special name reaches the duplicate branch below instead.
                    if (EmotesManager.allUnlockableEmotesDict.TryGetValue(
                            clip.name, out existing)) {
                        if (UpgradeLegacyHip(existing, clip)) {
                            clipsInUse = true;
                            LoadSoundtracks(existing, path);
                            Logger.LogInfo(
                                "Updated the standalone Hip to Be Square " +
                                "animation at existing emote ID " +
                                existing.emoteId + ".");
                            continue;
                        }
                        Logger.LogWarning(
                            "Skipping already registered emote '" +
                            clip.name + "' from " + path);
                        continue;
                    }
                    // Special dances are held back for Awake rather than registered here.
                    if (Array.IndexOf(appendedIds, clip.name) >= 0) {
                        if (!appended.ContainsKey(clip.name)) {
                            appended.Add(clip.name, new BundledClip {
                                Clip = clip,
                                BundlePath = path
                            });
                            // Marks the clip as in use so the final Unload keeps it alive.
                            clipsInUse = true;
                        }
                        else {
                            Logger.LogWarning(
                                "Skipping duplicate emote '" + clip.name +
                                "' from " + path);
                        }
                        continue;
                    }

                    // RegisterClip adds the name to the emote dictionary, so the same clip name in
                    // a later bundle takes the already-registered branch.
                    UnlockableEmote emote = RegisterClip(clip);
                    clipsInUse = true;
                    result++;
                    LoadSoundtracks(emote, path);
                    Logger.LogInfo(
                        "Registered '" + emote.displayName +
                        "' with emote ID " + emote.emoteId + ".");
                }
            }
            catch (Exception exception) {
                // An exception partway through keeps the emotes registered so far, and result
                // still reports them.
                Logger.LogError("Failed to load " + path + ": " + exception);
            }
            finally {
                if (bundle != null) {
                    // Unload(false) releases the bundle's file data but keeps loaded objects,
                    // which registered clips need; once any clip is kept, every asset loaded from
                    // this bundle stays in memory. Unload(true) runs only when nothing was used
                    // and destroys everything loaded.
                    bundle.Unload(!clipsInUse);
                }
            }
            return result;
        }

        /// <summary>
        /// Runs once per frame after Update callbacks; does nothing when shared music could not be
        /// created.
        /// </summary>
        private void LateUpdate() {
            if (sharedMusic != null) {
                sharedMusic.Tick();
            }
        }

        /// <summary>
        /// Only helpers that were actually created are disposed; fields left null by missing dances
        /// or failed construction are skipped.
        /// </summary>
        private void OnDestroy() {
            if (plagueProps != null) {
                plagueProps.Dispose();
            }
            if (sharedMusic != null) {
                sharedMusic.Dispose();
            }
            if (flowerJacket != null) {
                flowerJacket.Dispose();
            }
            if (furretCompanion != null) {
                furretCompanion.Dispose();
            }
            if (sealPlayback != null) {
                sealPlayback.Dispose();
            }
        }

        /// <summary>
        /// Returns true only when the existing entry's clip was actually replaced, which makes the
        /// caller keep the bundle's clips and load soundtracks for that emote.
        /// </summary>
        private bool UpgradeLegacyHip(UnlockableEmote existing,
                AnimationClip revised) {
            // Only an animation-only complementary entry with the expected name and title and no
            // transition clip qualifies, and only once.
            if (upgradedLegacyHip ||
                    revised.name != "hip_to_be_square" ||
                    existing == null ||
                    existing.emoteName != revised.name ||
                    existing.displayName != "Hip to Be Square" ||
                    !existing.complementary ||
                    existing.transitionsToClip != null) {
                return false;
            }

            // Replacement is allowed only when Hip to Be Square's own plugin owns
            // the existing animation-only entry. This upgrades the earlier
            // standalone bundle while leaving Hip to Be Square's independent
            // idle clip and transition behaviour untouched.
            PluginInfo legacyPlugin;
            // The owning plugin must be present, have a live instance of the expected type and
            // declare exactly version 1.0.0.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                        "local.hiptobesquare", out legacyPlugin) ||
                    legacyPlugin.Instance == null ||
                    legacyPlugin.Instance.GetType().FullName !=
                        "HipToBeSquare.DancePlugin" ||
                    !legacyPlugin.Metadata.Version.Equals(new Version(1, 0, 0))) {
                return false;
            }

            AnimationClip oldClip = existing.animationClip;
            // Confirms the entry sits in its own ID slot by reference and in both complementary
            // lists, so the swap cannot alter a different emote; for example, emoteId 57 must be
            // below the list count and allUnlockableEmotes[57] must be this very object.
            if (oldClip == null ||
                    oldClip.name != revised.name ||
                    !defaultEmotes.Contains(existing) ||
                    !EmotesManager.complementaryEmotes.Contains(existing) ||
                    existing.emoteId < 0 ||
                    existing.emoteId >= EmotesManager.allUnlockableEmotes.Count ||
                    !ReferenceEquals(
                        EmotesManager.allUnlockableEmotes[existing.emoteId],
                        existing)) {
                return false;
            }

            // The old clip must be present in all three clip collections before anything is
            // changed, so a failed check leaves the catalogue untouched.
            int customIndex = Plugin.customAnimationClips.IndexOf(oldClip);
            int complementaryIndex =
                Plugin.complementaryAnimationClips.IndexOf(oldClip);
            if (customIndex < 0 || complementaryIndex < 0 ||
                    !Plugin.customAnimationClipsHash.Contains(oldClip)) {
                return false;
            }

            // Replacing at the same index keeps the length and order of both lists unchanged.
            Plugin.customAnimationClips[customIndex] = revised;
            Plugin.complementaryAnimationClips[complementaryIndex] = revised;
            // A hash set has no index, so the old clip is removed and the new one added.
            Plugin.customAnimationClipsHash.Remove(oldClip);
            Plugin.customAnimationClipsHash.Add(revised);
            existing.animationClip = revised;
            upgradedLegacyHip = true;
            return true;
        }

        /// <summary>
        /// Looks for name.ogg and name.safe.ogg in the bundle's folder and starts one loading
        /// coroutine for each file found.
        /// </summary>
        private void LoadSoundtracks(UnlockableEmote emote,
                string bundlePath) {
            string name = emote.emoteName;
            if (!checkedSoundtracks.Add(name)) {
                return;
            }
            // A name with invalid file-name characters cannot form a soundtrack path; the name is
            // already recorded, so it is not tried again.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                return;
            }
            if (TooManyEmotes.Audio.AudioManager.AudioExists(name)) {
                // A complete mod-provided song must never contend with a
                // same-named track supplied by the user or another dance.
                return;
            }
            string directory = Path.GetDirectoryName(bundlePath);
            string safe = Path.Combine(directory, name + ".safe.ogg");
            string standard = Path.Combine(directory, name + ".ogg");
            // Each coroutine runs on its own, so when both files exist they may finish in either
            // order.
            if (File.Exists(standard)) {
                StartCoroutine(LoadSoundtrack(emote, standard, false));
            }
            if (File.Exists(safe)) {
                // When both standard and DMCA-safe tracks are supplied, both
                // are registered but their clip objects remain fully separate.
                StartCoroutine(LoadSoundtrack(emote, safe, true));
            }
        }

        /// <summary>
        /// Reads a non-public static cache of the audio manager by field name; a missing field or
        /// another type throws, which LoadSoundtrack's catch turns into a warning.
        /// </summary>
        private static T AudioCache<T>(string fieldName) where T : class {
            FieldInfo field = typeof(TooManyEmotes.Audio.AudioManager)
                .GetField(fieldName, BindingFlags.Static | BindingFlags.NonPublic);
            var cache = field == null ? null : field.GetValue(null) as T;
            if (cache == null) {
                throw new InvalidOperationException(
                    "TooManyEmotes audio catalogue is unavailable: " + fieldName);
            }
            return cache;
        }

        private IEnumerator LoadSoundtrack(UnlockableEmote emote, string path, bool streamSafe) {
            // UnityWebRequest needs a URI, so the file path is made absolute and converted to a
            // file URI.
            string uri = new Uri(Path.GetFullPath(path)).AbsoluteUri;
            using (var request = UnityWebRequestMultimedia.GetAudioClip(
                    uri, AudioType.OGGVORBIS)) {
                ((DownloadHandlerAudioClip)request.downloadHandler).compressed = true;
                yield return request.SendWebRequest();
                // A failed read logs and ends the coroutine without touching the audio caches.
                if (request.result != UnityWebRequest.Result.Success) {
                    Logger.LogWarning(
                        "Could not load soundtrack " + path + ": " +
                        request.error);
                    yield break;
                }

                AudioClip clip = null;
                try {
                    clip = DownloadHandlerAudioClip.GetContent(request);
                    // A null clip, zero samples or a failed load state is treated as undecodable,
                    // and the catch destroys the clip.
                    if (clip == null || clip.samples <= 0 ||
                            clip.loadState == AudioDataLoadState.Failed) {
                        throw new InvalidDataException(
                            "Unity could not decode a playable Ogg Vorbis track.");
                    }

                    // The kind picks the cache names: a stream-safe track uses
                    // audioClipsDictDmcaFree and loadedAudioClipsDmcaFree, a standard one
                    // audioClipsDictDmca and loadedAudioClipsDmca, and both also go into
                    // loadedAudioClips.
                    string kind = streamSafe ? "DmcaFree" : "Dmca";
                    var clips = AudioCache<Dictionary<string, AudioClip>>(
                        "audioClipsDict" + kind);
                    var kindClips = AudioCache<HashSet<AudioClip>>(
                        "loadedAudioClips" + kind);
                    var allClips = AudioCache<HashSet<AudioClip>>(
                        "loadedAudioClips");
                    string soundtrackName = emote.emoteName;
                    // TMEAPI duplicates this AudioClip when BoomboxAudio is
                    // enabled, so the dictionary key and clip must match.
                    clip.name = soundtrackName;
                    // Dictionary.Add throws when the name is already present, and because it comes
                    // before the set additions, a duplicate leaves every cache unchanged while the
                    // catch destroys the clip.
                    clips.Add(soundtrackName, clip);
                    kindClips.Add(clip);
                    allClips.Add(clip);

                    emote.isBoomboxAudio = false;
                    if (sharedMusic != null) {
                        sharedMusic.Register(emote, clip);
                    }
                    Logger.LogInfo(
                        "Registered " +
                        (streamSafe ? "stream-safe" : "standard") +
                        " soundtrack for " + soundtrackName + ".");
                }
                catch (Exception exception) {
                    // Destroys the decoded clip so a rejected track does not stay in memory.
                    if (clip != null) {
                        Destroy(clip);
                    }
                    Logger.LogWarning(
                        "Could not register soundtrack " + path + ": " +
                        exception);
                }
            }
        }

        /// <summary>
        /// Assigns the next ID as the current catalogue length, so the ID equals the emote's index
        /// in allUnlockableEmotes, then adds the emote and its clip to all seven catalogue
        /// collections.
        /// </summary>
        private UnlockableEmote RegisterClip(AnimationClip clip) {
            string name = clip.name;
            string title;
            if (name == "hip_to_be_square") {
                // Retain the title used by the superseded Hip to Be Square mod.
                title = "Hip to Be Square";
            }
            else if (name == "flower_man_battle_idle") {
                title = "Flower Man - Battle Idle";
            }
            else {
                // Underscores become spaces and words are title-cased: rockefeller_street becomes
                // Rockefeller Street.
                title = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(
                    name.Replace('_', ' ').Trim().ToLowerInvariant());
            }
            // A name made only of underscores, such as two underscores, trims to an empty title
            // and falls back to the raw name.
            if (title.Length == 0) {
                title = name;
            }
            var emote = new UnlockableEmote {
                emoteId = EmotesManager.allUnlockableEmotes.Count,
                emoteName = name,
                displayName = title,
                animationClip = clip,
                canSyncEmote = true,
                complementary = true
            };
            // The blacklist is matched case-insensitively against the display title, not the emote
            // name; a blacklisted dance is still registered, and its ID is recorded as
            // blacklisted.
            bool blacklisted = TooManyEmotes.Config.ConfigSettings
                .blacklistedEmoteNames.Exists(blocked =>
                    string.Equals(blocked, title,
                        StringComparison.OrdinalIgnoreCase));

            // Dictionary.Add throws on a duplicate name, and because it runs first, a duplicate
            // fails before any list is changed.
            EmotesManager.allUnlockableEmotesDict.Add(name, emote);
            EmotesManager.allUnlockableEmotes.Add(emote);
            Plugin.customAnimationClips.Add(clip);
            Plugin.customAnimationClipsHash.Add(clip);
            Plugin.complementaryAnimationClips.Add(clip);
            defaultEmotes.Add(emote);
            EmotesManager.complementaryEmotes.Add(emote);
            if (blacklisted) {
                EmotesManager.blacklistedEmoteIds.Add(emote.emoteId);
            }
            return emote;
        }
    }
}
