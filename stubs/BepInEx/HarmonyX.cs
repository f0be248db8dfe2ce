/*
 * Stand-in for HarmonyX, the Harmony that BepInEx ships (HarmonyLib): UnpatchSelf, handed on to
 * Lib.Harmony's UnpatchAll for this instance's id.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
