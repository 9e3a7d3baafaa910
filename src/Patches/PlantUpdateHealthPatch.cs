/*
 * Loosens a filtered plant's biome mask and its heat and cold tolerance around each UpdateHealth
 * call, then puts them back. Prefix records in State exactly which of the three it changed, and
 * Finalizer undoes only those.
 */
using HarmonyLib;

namespace PlantAnywhereReborn.Patches
{
    // Croissance hors biome :
    // - biome : UpdateHealth compare le biome de la position à m_biome ; on élargit la liste
    //   autorisée le temps de l'appel d'origine, puis on la restaure.
    // - chaud/froid (Montagnes, Nord profond, Terres cendrées) : m_tolerateHeat et
    //   m_tolerateCold sont forcés le temps de l'appel.
    [HarmonyPatch(typeof(Plant), "UpdateHealth")]
    internal static class PlantUpdateHealthPatch
    {
        internal struct State
        {
            public bool BiomeApplied;
            public bool HeatApplied;
            public bool ColdApplied;
            public Heightmap.Biome OriginalBiome;
            public Heightmap.Biome AppliedBiome;
        }

        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Plant __instance, out State __state)
        {
            __state = default;

            if (!Settings.GrowthActive)
            {
                return;
            }
            Heightmap.Biome original = __instance.m_biome;
            // Example: a plant whose m_biome is Mountain gets a wider mask if AllowedBiomes adds
            // any other bit, so needBiome is true; if no bit is added, needBiome is false.
            Heightmap.Biome applied = original | Settings.AllowedBiomes;
            bool needBiome = applied != original;
            // A plant that already tolerates heat or cold needs no change and is not recorded, so
            // its own true value is never reset.
            bool needHeat = Settings.IgnoreTemperature && !__instance.m_tolerateHeat;
            bool needCold = Settings.IgnoreTemperature && !__instance.m_tolerateCold;
            if (!needBiome && !needHeat && !needCold)
            {
                return;
            }
            // The filter lookup comes after the cheaper checks, so plants needing no change never
            // reach it.
            if (!PlantFilter.IsAffected(__instance))
            {
                return;
            }

            if (needBiome)
            {
                __state.BiomeApplied = true;
                __state.OriginalBiome = original;
                __state.AppliedBiome = applied;
                __instance.m_biome = applied;
            }
            if (needHeat)
            {
                __state.HeatApplied = true;
                __instance.m_tolerateHeat = true;
            }
            if (needCold)
            {
                __state.ColdApplied = true;
                __instance.m_tolerateCold = true;
            }
        }

        [HarmonyPriority(Priority.First)]
        private static void Finalizer(Plant __instance, State __state)
        {
            if (!(__state.BiomeApplied || __state.HeatApplied || __state.ColdApplied))
            {
                return;
            }
            // Restaure les valeurs d'origine sans toucher à un éventuel changement
            // intervenu pendant l'appel.
            if (__state.BiomeApplied && __instance.m_biome == __state.AppliedBiome)
            {
                __instance.m_biome = __state.OriginalBiome;
            }
            // Only flags that Prefix turned on are reset; a plant that tolerated heat beforehand
            // has HeatApplied false and is left untouched.
            if (__state.HeatApplied && __instance.m_tolerateHeat)
            {
                __instance.m_tolerateHeat = false;
            }
            if (__state.ColdApplied && __instance.m_tolerateCold)
            {
                __instance.m_tolerateCold = false;
            }
        }
    }
}
