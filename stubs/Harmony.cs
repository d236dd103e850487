/*
 * Shim for the one HarmonyX member src/ calls that Lib.Harmony lacks: UnpatchSelf removes every
 * patch made under this Harmony instance's id, handing on to Lib.Harmony's UnpatchAll.
 */
namespace HarmonyLib;

public static class HarmonyXShim
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
