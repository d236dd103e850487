/*
 * Checks how bundle listings in the Dances folder become TooManyEmotes emotes: their order, ids,
 * display names and flags, which bad entries are skipped, and the two conditions under which
 * nothing loads. Each test writes listings, calls Start, and reads EmotesManager and the captured
 * log.
 */
using System.IO;
using System.Linq;
using TooManyEmotes;
using TooManyEmotes.Config;
using Xunit;

namespace Dancing.Tests;

public class LoadingTests : Host
{
    [Fact]
    public void RegistersDancesInSortedOrderWithHeldBackSpecialsLast()
    {
        // Each listing line gives a clip name, its length in seconds and a rig type.
        Bundle("sub/x.dancebundle", "specialist 6 humanoid", "mid_move 2 humanoid",
            "flower_man_battle_idle 2 humanoid", "furret_walk 1.2 humanoid");
        // "__" sorts ordinally before letters, so it precedes alpha_move from the same file.
        Bundle("a.dancebundle", "zeta_move 3 humanoid", "alpha_move 3 humanoid", "__ 1 humanoid");
        // Ordinal: an upper-case file name sorts before every lower-case one.
        Bundle("Z.dancebundle", "hip_to_be_square 8 humanoid");
        Start();

        var registered = EmotesManager.allUnlockableEmotes.Select(e => (e.emoteId, e.emoteName, e.displayName));
        // Files are taken in ordinal path order (Z, then a, then sub/x), and ids follow
        // registration order. Display names capitalise words but keep "to" lower-case, and "__"
        // stays as it is.
        Assert.Equal(new[]
        {
            (0, "hip_to_be_square", "Hip to Be Square"), (1, "__", "__"), (2, "alpha_move", "Alpha Move"),
            (3, "zeta_move", "Zeta Move"), (4, "mid_move", "Mid Move"), (5, "furret_walk", "Furret Walk"),
            (6, "flower_man_battle_idle", "Flower Man - Battle Idle"), (7, "specialist", "Specialist")
        }, registered);
        // Every dance is registered as complementary and syncable, and each one adds one custom
        // clip and one complementary emote.
        Assert.All(EmotesManager.allUnlockableEmotes, e => Assert.True(e.complementary && e.canSyncEmote));
        Assert.Equal(8, TooManyEmotes.Plugin.customAnimationClips.Count);
        Assert.Equal(8, EmotesManager.complementaryEmotes.Count);
        // Moving while emoting is allowed for furret_walk but not for an ordinary dance.
        Assert.True(Emote("furret_walk").canMoveWhileEmoting);
        Assert.False(Emote("specialist").canMoveWhileEmoting);
        Assert.Contains("Registered 8 free dance(s).", Log.ToString());
        // The helpers' assets are missing: each failure is logged and its emote stays registered.
        Assert.Contains("Could not initialize Furret Walk playback", Log.ToString());
        Assert.Contains("Could not initialize Flower Man - Battle Idle playback", Log.ToString());
    }

    [Fact]
    public void RecordsABlacklistedTitleCaseInsensitively()
    {
        // The blacklisted name differs from "Alpha Move" only in case, yet alpha_move's id 0 is
        // recorded; blacklisting does not stop registration.
        ConfigSettings.blacklistedEmoteNames.Add("alpha MOVE");
        Bundle("a.dancebundle", "alpha_move 3 humanoid", "beta_move 3 humanoid");
        Start();
        Assert.Equal(new[] { 0 }, EmotesManager.blacklistedEmoteIds);
        Assert.Equal(2, EmotesManager.allUnlockableEmotes.Count);
    }

    [Fact]
    public void SkipsBadClipsAndBundlesAndKeepsTheRest()
    {
        // "twice" appears twice in one file and is dropped entirely; "rigid" is a generic clip and
        // "still" has zero length, and both get the humanoid message.
        Bundle("a.dancebundle", "twice 2 humanoid", "twice 3 humanoid", "rigid 2 generic", "still 0 humanoid",
            "kept 2 humanoid", "specialist 6 humanoid");
        // "kept" and "specialist" repeat entries from a.dancebundle; the first registration wins,
        // as specialist's 6 s length shows.
        Bundle("b.dancebundle", "kept 2 humanoid", "specialist 5 humanoid", "other 2 humanoid");
        // One unreadable bundle is logged, and the other bundles still load.
        File.WriteAllText(Path.Combine(Dances, "c.dancebundle"), "not a bundle");
        Start();

        Assert.Equal(new[] { "kept", "other", "specialist" }, EmotesManager.allUnlockableEmotes.Select(e => e.emoteName));
        Assert.Equal(6f, Emote("specialist").animationClip.length);
        string log = Log.ToString();
        Assert.Contains("Skipping ambiguous clip name 'twice'", log);
        Assert.Contains("Skipping 'rigid': expected a humanoid clip", log);
        Assert.Contains("Skipping 'still': expected a humanoid clip", log);
        Assert.Contains("Skipping already registered emote 'kept'", log);
        Assert.Contains("Skipping duplicate emote 'specialist'", log);
        Assert.Contains("c.dancebundle: System.IO.InvalidDataException: Unity could not load the bundle.", log);
    }

    [Fact]
    public void LoadsNothingWithoutADancesFolder()
    {
        Directory.Delete(Dances);
        Start();
        Assert.Contains("No Dances directory next to Dancing.dll", Log.ToString());
        Assert.Empty(EmotesManager.allUnlockableEmotes);
    }

    [Fact]
    public void LoadsNothingBeforeTheCatalogueIsInitialized()
    {
        Bundle("a.dancebundle", "alpha_move 3 humanoid");
        // A null complementary clip list counts as an uninitialized catalogue, so nothing is added
        // anywhere.
        TooManyEmotes.Plugin.complementaryAnimationClips = null;
        Start();
        Assert.Contains("TooManyEmotes has not initialized its emote catalogue.", Log.ToString());
        Assert.Empty(EmotesManager.allUnlockableEmotes);
        Assert.Empty(TooManyEmotes.Plugin.customAnimationClips);
    }
}
