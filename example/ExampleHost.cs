/*
 * The example host: plays the mod loader's and the game's parts on the stand-ins in stubs/. It
 * loads the plug-in as the mod loader does (a GameObject given the plug-in component, so its Awake
 * runs), then runs one command a line from standard input. Each command comes after one frame of
 * the main thread's queue, so a settings file edited meanwhile is reloaded first.
 *   place PREFAB ONLY_IN GROUND [pickable]   a placement ghost checked by the player
 *   plant PREFAB BIOMES GROUND               one growth step of a plant
 *   unload                                   destroys the plug-in
 *   quit                                     unloads and ends, as the end of the input does
 */
using System;
using BepInEx;
using UnityEngine;

namespace PlantAnywhereReborn.Example
{
    public sealed class ExampleHost
    {
        public ExampleHost(string gameFolder)
        {
            Paths.GameRootPath = gameFolder;
            Plugin = new GameObject(PlantAnywhereRebornPlugin.ModName).AddComponent<PlantAnywhereRebornPlugin>();
        }

        public PlantAnywhereRebornPlugin Plugin { get; }
        public Player Player { get; } = new GameObject("Player").AddComponent<Player>();

        public static void Main(string[] args)
        {
            var host = new ExampleHost(args.Length > 0 ? args[0] : Paths.GameRootPath);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                host.Execute(line);
            }
            host.Unload();
        }

        /// <summary>
        /// One frame of the main thread: the actions that the mod loader queued run.
        /// </summary>
        public void Frame() => ThreadingHelper.Instance.Update();

        /// <summary>
        /// Runs a frame, then one command line; prints and gives the line that it answers, or null.
        /// </summary>
        public string Execute(string line)
        {
            Frame();
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string answer = null;
            if (words.Length == 0)
            {
                return null;
            }
            if (words[0] == "unload" && words.Length == 1)
            {
                Unload();
            }
            else if (words[0] == "place" && (words.Length == 4 || words.Length == 5 && words[4] == "pickable"))
            {
                answer = ParseBiome(words[2], out Heightmap.Biome onlyIn) ?? ParseBiome(words[3], out Heightmap.Biome ground)
                    ?? $"{words[1]}: {Player.UpdatePlacement(CreateGhost(words[1], onlyIn, ground, words.Length == 5))}";
            }
            else if (words[0] == "plant" && words.Length == 4)
            {
                answer = ParseBiome(words[2], out Heightmap.Biome biomes) ?? ParseBiome(words[3], out Heightmap.Biome ground)
                    ?? Grow(words[1], biomes, ground);
            }
            else
            {
                answer = $"Unknown command: {line.Trim()}";
            }
            if (answer != null)
            {
                Console.WriteLine(answer);
            }
            return answer;
        }

        /// <summary>
        /// Destroys the plug-in, so its OnDestroy runs; nothing happens once it is gone.
        /// </summary>
        public void Unload() => UnityEngine.Object.Destroy(Plugin);

        /// <summary>
        /// A placement ghost named as the game names it, with a Piece limited to onlyIn and a Plant
        /// (a Pickable with pickable), standing on ground.
        /// </summary>
        public static GameObject CreateGhost(string prefab, Heightmap.Biome onlyIn, Heightmap.Biome ground, bool pickable)
        {
            GameObject ghost = CreateObject(prefab, ground);
            ghost.AddComponent<Piece>().m_onlyInBiome = onlyIn;
            if (pickable)
            {
                ghost.AddComponent<Pickable>();
            }
            else
            {
                ghost.AddComponent<Plant>();
            }
            return ghost;
        }

        /// <summary>
        /// A planted prefab with its network view, limited to biomes, that dies when it can't grow
        /// and tolerates neither heat nor cold, standing on ground.
        /// </summary>
        public static Plant CreatePlant(string prefab, Heightmap.Biome biomes, Heightmap.Biome ground)
        {
            GameObject plantObject = CreateObject(prefab, ground);
            plantObject.AddComponent<ZNetView>().m_zdo = new ZDO(prefab);
            Plant plant = plantObject.AddComponent<Plant>();
            plant.m_biome = biomes;
            plant.m_destroyIfCantGrow = true;
            return plant;
        }

        private static GameObject CreateObject(string prefab, Heightmap.Biome ground)
        {
            var gameObject = new GameObject(prefab + "(Clone)");
            gameObject.transform.position = new Vector3((float)ground, 0f, 0f);
            return gameObject;
        }

        private static string Grow(string prefab, Heightmap.Biome biomes, Heightmap.Biome ground)
        {
            Plant plant = CreatePlant(prefab, biomes, ground);
            Plant.Status status = plant.UpdateGrowth();
            return $"{prefab}: {status}, {(!plant ? "destroyed" : plant.IsGrown() ? "grown" : "waiting")}";
        }

        /// <summary>
        /// Gives null when the text names biomes (joined by commas), else the line saying it does not.
        /// </summary>
        private static string ParseBiome(string text, out Heightmap.Biome biome)
        {
            return Enum.TryParse(text, true, out biome) ? null : $"Unknown biome: {text}";
        }
    }
}
