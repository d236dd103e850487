/*
 * Stand-in for the standalone Hip to Be Square plug-in that Dancing upgrades: not its code. Like
 * that mod, it registers one animation-only complementary emote, hip_to_be_square, in every
 * TooManyEmotes catalogue collection.
 */
using BepInEx;
using TooManyEmotes;
using UnityEngine;

namespace HipToBeSquare;

[BepInPlugin("local.hiptobesquare", "Hip to Be Square", "1.0.0")]
[BepInDependency("FlipMods.TooManyEmotes")]
public sealed class DancePlugin : BaseUnityPlugin
{
    private void Awake()
    {
        var clip = new AnimationClip { name = "hip_to_be_square", length = 8f, isHumanMotion = true };
        var emote = new UnlockableEmote
        {
            emoteId = EmotesManager.allUnlockableEmotes.Count,
            emoteName = clip.name,
            displayName = "Hip to Be Square",
            animationClip = clip,
            canSyncEmote = true,
            complementary = true
        };
        EmotesManager.allUnlockableEmotesDict.Add(emote.emoteName, emote);
        EmotesManager.allUnlockableEmotes.Add(emote);
        EmotesManager.complementaryEmotes.Add(emote);
        EmotesManager.complementaryEmotesDefault.Add(emote);
        Plugin.customAnimationClips.Add(clip);
        Plugin.customAnimationClipsHash.Add(clip);
        Plugin.complementaryAnimationClips.Add(clip);
        Logger.LogInfo("Registered 'Hip to Be Square' with emote ID " + emote.emoteId + ".");
    }
}
