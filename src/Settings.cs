/*
 * Holds the add-on's settings. Bind declares the entries in the BepInEx config file. Refresh
 * copies their values into plain static fields that the patches read on every call. When any entry
 * changes, OnSettingChanged refreshes those fields, rebuilds the plant filter if a filter-related
 * entry changed, and then raises Changed. The master Enabled switch is folded into the placement,
 * growth and death flags here, so each patch tests a single field.
 */
using System;
using BepInEx.Configuration;

namespace PlantAnywhereReborn
{
    // Valeurs lues par les patchs : accès direct, pas de passage par ConfigEntry à chaque
    // appel.
    internal static class Settings
    {
        internal static bool PlacementActive;
        internal static bool GrowthActive;
        internal static bool IgnoreTemperature;
        internal static bool PreventDeathActive;
        internal static bool IncludePickables;
        internal static bool LogPrefabNames;
        /// <summary>
        /// Bit flags; the patches OR this mask into each plant's or piece's own biome mask, so a
        /// biome is added when its bit is set here.
        /// </summary>
        internal static Heightmap.Biome AllowedBiomes;

        /// <summary>
        /// Raised only after the fields are refreshed and the filter possibly rebuilt, so handlers
        /// see the new values; Unbind drops all subscribers.
        /// </summary>
        internal static event Action Changed;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _removePlacement;
        private static ConfigEntry<bool> _removeGrowth;
        private static ConfigEntry<bool> _ignoreTemperature;
        private static ConfigEntry<bool> _preventDeath;
        private static ConfigEntry<bool> _includePickables;
        private static ConfigEntry<Heightmap.Biome> _allowedBiomes;
        private static ConfigEntry<string> _whitelist;
        private static ConfigEntry<string> _blacklist;
        private static ConfigEntry<bool> _logPrefabNames;

        /// <summary>
        /// Read by PlantFilter.Rebuild. The lists are parsed only there, so reading the entry
        /// directly costs nothing on the per-plant path.
        /// </summary>
        internal static string Whitelist => _whitelist.Value;
        internal static string Blacklist => _blacklist.Value;

        internal static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("1 - General", "Enabled", true,
                "Active ou désactive complètement le mod.");
            _removePlacement = config.Bind("1 - General", "RemovePlacementBiomeRestriction", true,
                "Permet de planter les graines/pousses dans n'importe quel biome " +
                "(enlève le message 'Mauvais biome' du cultivateur).");
            _removeGrowth = config.Bind("1 - General", "RemoveGrowthBiomeRestriction", true,
                "Les plantes poussent normalement hors de leur biome d'origine " +
                "(plus de statut 'Mauvais biome').");
            _ignoreTemperature = config.Bind("1 - General", "IgnoreTemperature", true,
                "Les plantes ne souffrent plus du froid (Montagnes, Nord profond) ni de la " +
                "chaleur (Terres cendrées). Nécessite RemoveGrowthBiomeRestriction.");
            _preventDeath = config.Bind("1 - General", "PreventPlantDeath", true,
                "Une plante qui ne peut pas pousser (pas de soleil, pas assez d'espace, etc.) " +
                "ne meurt plus : elle attend que les conditions redeviennent bonnes.");
            _includePickables = config.Bind("1 - General", "IncludePickables", true,
                "Applique aussi la suppression de la restriction de biome au placement des " +
                "buissons/cueillettes plantables (ajoutés par PlantEverything, Groundwork, etc.).");
            // Every listed biome is set by default, so without editing, plants may be placed and
            // grow in all of them.
            _allowedBiomes = config.Bind("1 - General", "AllowedBiomes",
                Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain |
                Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands |
                Heightmap.Biome.DeepNorth | Heightmap.Biome.Ocean | Heightmap.Biome.Mistlands,
                "Biomes où les plantes peuvent être plantées et pousser en plus de leur biome " +
                "d'origine. Liste séparée par des virgules parmi : Meadows, BlackForest, Swamp, " +
                "Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean. 'All' = partout.");

            _whitelist = config.Bind("2 - Filters", "Whitelist", "",
                "Si non vide, SEULES ces plantes sont concernées par le mod. Noms de prefabs " +
                "séparés par des virgules, joker * accepté. " +
                "Exemple : sapling_carrot, sapling_turnip, Beech_Sapling, *Pine*");
            _blacklist = config.Bind("2 - Filters", "Blacklist", "",
                "Ces plantes gardent le comportement vanilla (restriction de biome et mort). " +
                "Prioritaire sur la whitelist. Noms de prefabs séparés par des virgules, " +
                "joker * accepté. Exemple : sapling_jotunpuffs, sapling_magecap");

            _logPrefabNames = config.Bind("3 - Debug", "LogPrefabNames", false,
                "Écrit dans le log BepInEx le nom de prefab de chaque plante rencontrée " +
                "(pratique pour remplir la whitelist/blacklist).");

            // Runs once before subscribing, so the fields hold the loaded values even if no
            // setting ever changes.
            Refresh();
            config.SettingChanged += OnSettingChanged;
        }

        internal static void Unbind(ConfigFile config)
        {
            config.SettingChanged -= OnSettingChanged;
            // Assigning null removes every subscriber at once, the plugin's RememberOwnWrite
            // included.
            Changed = null;
        }

        private static void Refresh()
        {
            bool enabled = _enabled.Value;
            // Example: with Enabled false and RemovePlacementBiomeRestriction true,
            // PlacementActive is false. IncludePickables and LogPrefabNames are copied without the
            // Enabled check.
            PlacementActive = enabled && _removePlacement.Value;
            GrowthActive = enabled && _removeGrowth.Value;
            // La température est une condition de mort et de croissance : elle n'a de sens
            // que si la restriction de biome est levée en même temps.
            IgnoreTemperature = GrowthActive && _ignoreTemperature.Value;
            PreventDeathActive = enabled && _preventDeath.Value;
            IncludePickables = _includePickables.Value;
            LogPrefabNames = _logPrefabNames.Value;
            AllowedBiomes = _allowedBiomes.Value;
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Runs for every changed entry, because several fields here combine more than one
            // entry.
            Refresh();
            // These entries are the ones that change which names pass, which objects count as
            // plant-like, or what gets logged. Rebuild clears the cached decisions, so names are
            // logged again. It also bumps the version that the placement ghost cache checks, so a
            // changed IncludePickables takes effect at once.
            if (ReferenceEquals(e.ChangedSetting, _whitelist)
                || ReferenceEquals(e.ChangedSetting, _blacklist)
                || ReferenceEquals(e.ChangedSetting, _includePickables)
                || ReferenceEquals(e.ChangedSetting, _logPrefabNames))
            {
                PlantFilter.Rebuild();
            }
            // Raised for every entry change, whether or not the filter was rebuilt.
            Changed?.Invoke();
        }
    }
}
