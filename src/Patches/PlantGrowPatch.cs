/*
 * Clears m_destroyIfCantGrow on filtered plants for the length of each Grow call and then sets it
 * back, with the bool state telling Finalizer whether it was cleared.
 */
using HarmonyLib;

namespace PlantAnywhereReborn.Patches
{
    // Plus de mort quand la plante ne peut pas pousser : le flag `m_destroyIfCantGrow` est
    // retiré pendant le Grow d'origine puis restauré. La plante attend que les
    // conditions redeviennent bonnes au lieu de disparaître.
    [HarmonyPatch(typeof(Plant), "Grow")]
    internal static class PlantGrowPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Plant __instance, out bool __state)
        {
            __state = false;

            // Plants already without the flag are skipped, so Finalizer never sets it on a plant
            // that did not have it.
            if (!Settings.PreventDeathActive || !__instance.m_destroyIfCantGrow)
            {
                return;
            }
            if (!PlantFilter.IsAffected(__instance))
            {
                return;
            }

            __state = true;
            __instance.m_destroyIfCantGrow = false;
        }

        [HarmonyPriority(Priority.First)]
        private static void Finalizer(Plant __instance, bool __state)
        {
            if (__state)
            {
                __instance.m_destroyIfCantGrow = true;
            }
        }
    }
}
