/*
 * One test for each job of the plug-in, run through the example host as the mod loader and the
 * game join it: load, placement and growth off-biome, heat and cold, waiting instead of dying, the
 * filter, the logged prefab names, the settings reloaded while running, and unload.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using PlantAnywhereReborn.Example;
using UnityEngine;
using Xunit;

namespace PlantAnywhereReborn.Tests
{
    public class JobTests : PluginTest
    {
        /// <summary>
        /// Counts patched methods, not patches, so several patches on one method count once; only
        /// patches whose owner is the plug-in's ModGuid are counted.
        /// </summary>
        private static int PatchedMethods()
        {
            return Harmony.GetAllPatchedMethods()
                .Count(method => Harmony.GetPatchInfo(method).Owners.Contains(PlantAnywhereRebornPlugin.ModGuid));
        }

        [Fact]
        public void LoadWritesTheSettingsAppliesThePatchesAndReadsTheFileWhenPresent()
        {
            // The base class redirects standard output before it builds the host, so the plug-in's
            // load message is already captured here.
            Assert.Contains("PlantAnywhereReborn 1.0.0 par ZenbeDor chargé.", Output.ToString());
            string[] file = File.ReadAllLines(ConfigPath);
            // Save writes each bound entry as one "Key = value" line, so ten such lines mean ten
            // entries were bound.
            Assert.Equal(10, file.Count(line => !line.StartsWith("#") && line.Contains(" = ")));
            Assert.Contains("## Active ou désactive complètement le mod.", file);
            Assert.Contains("LogPrefabNames = false", file);
            Assert.Contains("AllowedBiomes = All", file);
            // Three methods carry a patch owned by the plug-in.
            Assert.Equal(3, PatchedMethods());

            // The first plug-in is unloaded before the file is replaced, so its OnDestroy runs
            // first; Dispose later unloads only the second host.
            Host.Unload();
            File.WriteAllText(ConfigPath, "[1 - General]\nEnabled = false\n");
            // The new ConfigFile reads the hand-written file in its constructor, so Enabled is
            // bound as false without a change event.
            Host = new ExampleHost(GameFolder);
            // Swamp ground is outside the piece's Meadows, so this is the game's own refusal, left
            // unpatched.
            Assert.Equal("sapling_carrot: WrongBiome", Host.Execute("place sapling_carrot Meadows Swamp"));
            // Bind saves the whole file from the bound entries, so keys absent from the
            // hand-written file are written back.
            Assert.Contains("Blacklist = ", File.ReadAllLines(ConfigPath));
        }

        [Fact]
        public void PlacesOffBiomeInTheAllowedBiomesAndPutsTheMaskBack()
        {
            // The ghost is checked directly with no frame run; ground Swamp puts it at x = 2,
            // which FindBiome reads as Swamp.
            GameObject ghost = ExampleHost.CreateGhost("sapling_carrot", Heightmap.Biome.Meadows, Heightmap.Biome.Swamp, false);
            Assert.Equal(Player.PlacementStatus.Valid, Host.Player.UpdatePlacement(ghost));
            // The piece's mask is Meadows again after the check, so the patch lifts it only during
            // the check.
            Assert.Equal(Heightmap.Biome.Meadows, ghost.GetComponent<Piece>().m_onlyInBiome);

            // Set goes through the entry's setter, which saves the file and raises SettingChanged
            // at once, with no frame needed.
            Set("1 - General", "AllowedBiomes", Heightmap.Biome.Meadows | Heightmap.Biome.Plains);
            Assert.Equal("sapling_carrot: WrongBiome", Host.Execute("place sapling_carrot Meadows Swamp"));
            Assert.Equal("sapling_carrot: Valid", Host.Execute("place sapling_carrot Meadows Plains"));
            Set("1 - General", "RemovePlacementBiomeRestriction", false);
            Assert.Equal("sapling_carrot: WrongBiome", Host.Execute("place sapling_carrot Meadows Plains"));
        }

        [Fact]
        public void GrowsOffBiomeAndPutsTheBiomeBack()
        {
            Plant plant = ExampleHost.CreatePlant("sapling_carrot", Heightmap.Biome.Meadows, Heightmap.Biome.Swamp);
            Assert.Equal(Plant.Status.Healthy, plant.UpdateGrowth());
            Assert.True(plant.IsGrown());
            // The biome is Meadows again after the step, although Swamp was accepted during it.
            Assert.Equal(Heightmap.Biome.Meadows, plant.m_biome);

            Set("1 - General", "RemoveGrowthBiomeRestriction", false);
            // The plant says waiting rather than destroyed because death prevention is still on.
            Assert.Equal("sapling_carrot: WrongBiome, waiting", Host.Execute("plant sapling_carrot Meadows Swamp"));
        }

        [Fact]
        public void IgnoresHeatAndColdAndPutsTheTolerancesBack()
        {
            Plant plant = ExampleHost.CreatePlant("sapling_carrot", Heightmap.Biome.Meadows, Heightmap.Biome.Mountain);
            // Cold tolerance is set beforehand to show that the patch restores the value it found,
            // not a default.
            plant.m_tolerateCold = true;
            Assert.Equal(Plant.Status.Healthy, plant.UpdateGrowth());
            Assert.True(plant.m_tolerateCold);
            Assert.False(plant.m_tolerateHeat);
            // AshLands is both outside Meadows and too hot, so a healthy result needs the biome
            // and temperature patches together.
            Assert.Equal("sapling_carrot: Healthy, grown", Host.Execute("plant sapling_carrot Meadows AshLands"));
            Assert.Equal("sapling_carrot: Healthy, grown", Host.Execute("plant sapling_carrot Meadows DeepNorth"));

            Set("1 - General", "IgnoreTemperature", false);
            Assert.Equal("sapling_carrot: TooCold, waiting", Host.Execute("plant sapling_carrot Meadows Mountain"));
        }

        [Fact]
        public void APlantThatCannotGrowWaitsAndKeepsItsFlag()
        {
            Set("1 - General", "RemoveGrowthBiomeRestriction", false);
            Plant plant = ExampleHost.CreatePlant("sapling_carrot", Heightmap.Biome.Meadows, Heightmap.Biome.Swamp);
            Assert.Equal(Plant.Status.WrongBiome, plant.UpdateGrowth());
            // The plant still exists, is not grown, and keeps m_destroyIfCantGrow, so death was
            // avoided without leaving the flag changed.
            Assert.True(plant && !plant.IsGrown() && plant.m_destroyIfCantGrow);

            Set("1 - General", "PreventPlantDeath", false);
            // With PreventPlantDeath off, Grow destroys the object, which then tests false and
            // prints destroyed.
            Assert.Equal("sapling_carrot: WrongBiome, destroyed", Host.Execute("plant sapling_carrot Meadows Swamp"));
        }

        [Fact]
        public void AFilteredOutPlantKeepsTheGamesBehaviourInAllThreePatches()
        {
            // The pattern is upper case, yet the assertions below show that it still matches
            // sapling_carrot.
            Set("2 - Filters", "Blacklist", "*CARROT");
            Assert.Equal("sapling_carrot: WrongBiome", Host.Execute("place sapling_carrot Meadows Swamp"));
            Assert.Equal("sapling_carrot: WrongBiome, destroyed", Host.Execute("plant sapling_carrot Meadows Swamp"));
            // Mountain ground lies within a Mountain plant's biomes, so only the temperature rule
            // decides, and the plant dies of cold.
            Assert.Equal("sapling_carrot: TooCold, destroyed", Host.Execute("plant sapling_carrot Mountain Mountain"));
            Assert.Equal("sapling_turnip: Healthy, grown", Host.Execute("plant sapling_turnip Meadows Swamp"));
        }

        [Fact]
        public void LogsEachPrefabNameOncePerFilterRebuild()
        {
            Set("3 - Debug", "LogPrefabNames", true);
            Host.Execute("plant sapling_carrot Meadows Swamp");
            Host.Execute("place sapling_carrot Meadows Swamp");
            // Changing the blacklist rebuilds the filter, so the same prefab is logged once more
            // with its new verdict.
            Set("2 - Filters", "Blacklist", "sapling_carrot");
            Host.Execute("plant sapling_carrot Meadows Swamp");

            string[] lines = Output.ToString().Split('\n');
            Assert.Single(lines, line => line.Contains("Plante 'sapling_carrot' : concernée par le mod"));
            Assert.Single(lines, line => line.Contains("Plante 'sapling_carrot' : ignorée (filtres)"));
        }

        [Fact]
        public void AnEditOfTheFileWhileRunningTakesEffectAfterAFrame()
        {
            EditFile("Blacklist", "*carrot");
            // The reload is queued on ThreadingHelper, so frames must run until its message
            // appears.
            Assert.True(RunFramesUntil("Configuration rechargée."));
            Assert.Equal("sapling_carrot: WrongBiome, destroyed", Host.Execute("plant sapling_carrot Meadows Swamp"));
            Assert.Equal("sapling_turnip: Healthy, grown", Host.Execute("plant sapling_turnip Meadows Swamp"));
        }

        [Fact]
        public void UnloadRemovesThePatchesAndStopsTheWatcher()
        {
            Host.Execute("unload");
            Assert.Equal(0, PatchedMethods());
            Assert.Equal("sapling_carrot: WrongBiome", Host.Execute("place sapling_carrot Meadows Swamp"));
            Assert.Equal("sapling_carrot: WrongBiome, destroyed", Host.Execute("plant sapling_carrot Meadows Swamp"));

            EditFile("Enabled", "false");
            // No reload message appears after unload; the shorter bound keeps the expected wait
            // brief.
            Assert.False(RunFramesUntil("Configuration rechargée.", 500));
        }
    }
}
