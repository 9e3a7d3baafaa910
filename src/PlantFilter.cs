/*
 * Decides which plants the patches act on, using the whitelist and blacklist from the settings.
 * Rebuild parses both lists, empties both caches and bumps Version, which other code compares to
 * detect stale cached results. IsAffected(Plant) uses the network prefab hash when it can find one
 * and otherwise takes the GameObject path. That path normalises the object's name, checks the name
 * cache and, on a miss, runs the wildcard lists. IsPlantLike is a separate test used at placement
 * to limit the change to objects with a Plant or, if enabled, a Pickable component.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PlantAnywhereReborn
{
    // Décide si un GameObject placé/instancié est visé par les patchs :
    // - la blacklist est prioritaire ; une whitelist vide laisse passer toutes les plantes ;
    // - une décision est mise en cache par nom de prefab ET par hash de prefab (ZDO) pour ne pas
    //   refaire le travail à chaque tick.
    internal static class PlantFilter
    {
        /// <summary>
        /// Commas, semicolons and line breaks all separate entries, so a list written one name per
        /// line also parses.
        /// </summary>
        private static readonly char[] ListSeparators = { ',', ';', '\n', '\r' };

        // Les noms de prefabs sont comparés sans tenir compte de la casse.
        private static readonly Dictionary<string, bool> ByName =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A hash of 0 is treated as unknown and is never stored here.
        /// </summary>
        private static readonly Dictionary<int, bool> ByPrefabHash = new Dictionary<int, bool>();

        /// <summary>
        /// Empty arrays rather than null, so MatchesAny can loop without a null check even before
        /// the first Rebuild.
        /// </summary>
        private static string[] _whitelist = Array.Empty<string>();
        private static string[] _blacklist = Array.Empty<string>();

        private const string CloneSuffix = "(Clone)";
        private const string CreativeMenuPrefix = "CreativeMenu_";

        // Résolu par réflexion : m_nview est privé. Null si le champ est introuvable,
        // seul le cache par nom est alors utilisé.
        private static readonly AccessTools.FieldRef<Plant, ZNetView> PlantNView = ResolvePlantNView();

        private static AccessTools.FieldRef<Plant, ZNetView> ResolvePlantNView()
        {
            try
            {
                return AccessTools.FieldRefAccess<Plant, ZNetView>("m_nview");
            }
            catch (Exception e)
            {
                PlantAnywhereRebornPlugin.Log?.LogWarning(
                    $"Plant.m_nview introuvable, cache par nom utilisé à la place : {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Incremented on every Rebuild; callers that cache filter results store the version they
        /// saw and drop their cache when it differs.
        /// </summary>
        public static int Version { get; private set; }

        public static void Rebuild()
        {
            // Both caches are cleared because their stored decisions came from the old lists.
            ByName.Clear();
            ByPrefabHash.Clear();
            _whitelist = ParseList(Settings.Whitelist);
            _blacklist = ParseList(Settings.Blacklist);
            Version++;
        }

        public static bool IsAffected(Plant plant)
        {
            // Stays 0 when the field could not be resolved, the view is missing, it has no ZDO, or
            // the ZDO reports 0.
            int prefabHash = 0;
            if (PlantNView != null)
            {
                ZDO zdo = PlantNView(plant)?.GetZDO();
                if (zdo != null)
                {
                    prefabHash = zdo.GetPrefab();
                }
            }
            if (prefabHash == 0)
            {
                // Without a hash, the result is still cached by name, just not by hash.
                return IsAffected(plant.gameObject);
            }
            if (ByPrefabHash.TryGetValue(prefabHash, out bool known))
            {
                return known;
            }
            // Example: the first plant with hash H evaluates its name once; later plants with H
            // return the stored value without reading their name.
            bool value = IsAffected(plant.gameObject);
            ByPrefabHash[prefabHash] = value;
            return value;
        }

        public static bool IsAffected(GameObject go)
        {
            if (go == null)
            {
                return false;
            }
            // Different instances of one prefab normalise to the same name and share one cache
            // entry.
            string name = GetPrefabName(go);
            if (ByName.TryGetValue(name, out bool known))
            {
                return known;
            }
            bool value = Evaluate(name);
            ByName[name] = value;
            // Logging happens only on a cache miss, so each name is written once per Rebuild.
            if (Settings.LogPrefabNames)
            {
                PlantAnywhereRebornPlugin.Log.LogInfo(
                    $"Plante '{name}' : {(value ? "concernée par le mod" : "ignorée (filtres)")}");
            }
            return value;
        }

        // Plante ou Pickable plantable (PlantEverything/Groundwork) :
        // c'est tout ce que le placement hors-biome doit toucher.
        public static bool IsPlantLike(GameObject go)
        {
            if (go == null)
            {
                return false;
            }
            // The true argument includes inactive children, so a component on a disabled child
            // still counts.
            if (go.GetComponentInChildren<Plant>(true) != null)
            {
                return true;
            }
            return Settings.IncludePickables && go.GetComponentInChildren<Pickable>(true) != null;
        }

        // "sapling_birch(Clone)" -> "sapling_birch" ; retire aussi un éventuel préfixe
        // "CreativeMenu_" pour que les noms restent identiques entre placement et germination.
        public static string GetPrefabName(GameObject go)
        {
            string name = go.name;
            // Everything from the first "(Clone)" onward is cut, so "x(Clone)(Clone)" also gives
            // "x".
            int cloneIndex = name.IndexOf(CloneSuffix, StringComparison.Ordinal);
            if (cloneIndex >= 0)
            {
                name = name.Substring(0, cloneIndex);
            }
            // The prefix is checked after the suffix is cut, and only one prefix is removed; Trim
            // then drops surrounding spaces.
            if (name.StartsWith(CreativeMenuPrefix, StringComparison.Ordinal))
            {
                name = name.Substring(CreativeMenuPrefix.Length);
            }
            return name.Trim();
        }

        private static bool Evaluate(string name)
        {
            // Example: with blacklist "*magecap" and whitelist "sapling_*", "sapling_magecap"
            // matches the blacklist and returns false before the whitelist is checked.
            if (MatchesAny(_blacklist, name))
            {
                return false;
            }
            // Whitelist vide = on ne restreint rien.
            return _whitelist.Length == 0 || MatchesAny(_whitelist, name);
        }

        private static bool MatchesAny(string[] patterns, string name)
        {
            for (int i = 0; i < patterns.Length; i++)
            {
                if (WildcardMatch(patterns[i], name))
                {
                    return true;
                }
            }
            return false;
        }

        // Joker * (n'importe quoi, y compris rien) et ? (n'importe quel caractère),
        // insensible à la casse.
        private static bool WildcardMatch(string pattern, string text)
        {
            // star holds the index of the last * seen in the pattern, and starText holds the text
            // index where that *'s match currently ends. On a mismatch, the * takes one more
            // character and matching resumes right after it.
            int p = 0;
            int t = 0;
            int star = -1;
            int starText = 0;
            while (t < text.Length)
            {
                if (p < pattern.Length && (pattern[p] == '?'
                    || char.ToUpperInvariant(pattern[p]) == char.ToUpperInvariant(text[t])))
                {
                    p++;
                    t++;
                    continue;
                }
                if (p < pattern.Length && pattern[p] == '*')
                {
                    star = p++;
                    starText = t;
                    continue;
                }
                // Example: "a*c" against "abc": after "a", the * records starText 1. Then "b"
                // fails against "c", so the * takes "b" and t moves to 2. There "c" matches and
                // the pattern is used up, so the result is true.
                if (star >= 0)
                {
                    p = star + 1;
                    t = ++starText;
                    continue;
                }
                return false;
            }
            // Trailing * can match nothing, so they are skipped once the text is used up; any
            // other pattern character left over means no match.
            while (p < pattern.Length && pattern[p] == '*')
            {
                p++;
            }
            return p == pattern.Length;
        }

        private static string[] ParseList(string raw)
        {
            // Null, empty or blank text gives an empty list, which for the whitelist lets every
            // plant pass.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return Array.Empty<string>();
            }
            var list = new List<string>();
            foreach (string item in raw.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                // Trim drops spaces around each name, so "a, b" gives "a" and "b"; entries made
                // only of spaces are skipped.
                string trimmed = item.Trim();
                if (trimmed.Length > 0)
                {
                    list.Add(trimmed);
                }
            }
            return list.ToArray();
        }
    }
}
