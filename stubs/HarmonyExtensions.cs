/*
 * Stand-in for the one member of the mod loader's Harmony fork (HarmonyX) that Lib.Harmony lacks:
 * UnpatchSelf removes every patch made under the instance's own id.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
