/*
 * The rules that the jobs rest on: how Enabled and RemoveGrowthBiomeRestriction gate the other
 * switches, how the filter reads and matches its lists, which objects count at placement, and what
 * the settings reload leaves alone.
 */
using System.IO;
using Xunit;

namespace PlantAnywhereReborn.Tests
{
    /// <summary>
    /// Checks the plug-in's rules by sending text commands to the host and comparing the status
    /// lines it returns. Set changes one configuration entry before a check. Affected reduces a
    /// plant command to a yes or no. The reload test runs frames and watches the log for the reload
    /// message or a warning.
    /// </summary>
    public class RuleTests : PluginTest
    {
        /// <summary>
        /// Whether the plug-in acts on a plant of that prefab, which lies outside its own biome.
        /// </summary>
        private bool Affected(string prefab)
        {
            // Only this exact status counts. WrongBiome, destroyed or a waiting state all give
            // false.
            return Host.Execute($"plant {prefab} Meadows Swamp") == $"{prefab}: Healthy, grown";
        }

        [Fact]
        public void EnabledAndGrowthGateTheOtherSwitches()
        {
            Set("1 - General", "RemoveGrowthBiomeRestriction", false);
            // With the growth switch off, the host reports TooCold and the plant waits instead of
            // growing.
            Assert.Equal("sapling_carrot: TooCold, waiting", Host.Execute("plant sapling_carrot Mountain Mountain"));

            Set("1 - General", "Enabled", false);
            // Once Enabled is false, placement is refused, and turning the growth switch back on
            // still leaves the plant destroyed.
            Assert.Equal("sapling_carrot: WrongBiome", Host.Execute("place sapling_carrot Meadows Swamp"));
            Set("1 - General", "RemoveGrowthBiomeRestriction", true);
            Assert.Equal("sapling_carrot: WrongBiome, destroyed", Host.Execute("plant sapling_carrot Meadows Swamp"));
        }

        [Fact]
        public void TheBlacklistWinsAndAnEmptyWhitelistLetsAllPass()
        {
            Set("2 - Filters", "Whitelist", "sapling_*");
            Set("2 - Filters", "Blacklist", "*magecap");
            // sapling_magecap matches both lists, so the blacklist decides. Beech_Sapling fails
            // because sapling_* only matches names that start with sapling_.
            Assert.False(Affected("sapling_magecap"));
            Assert.True(Affected("sapling_turnip"));
            Assert.False(Affected("Beech_Sapling"));

            // A whitelist made only of spaces and a line break counts as empty, yet the blacklist
            // still applies.
            Set("2 - Filters", "Whitelist", " \n ");
            Assert.True(Affected("Beech_Sapling"));
            Assert.False(Affected("sapling_magecap"));
        }

        [Fact]
        public void ListsSplitOnCommasSemicolonsAndLineBreaksAndMatchWildcardsInAnyCase()
        {
            // The space after the comma is dropped. The ? stands for exactly one character, so
            // tuurnip fails.
            Set("2 - Filters", "Whitelist", "sapling_t?rnip;BEECH_sapling\n*Pine*, sapling_onion");
            Assert.True(Affected("sapling_turnip"));
            Assert.True(Affected("Beech_Sapling"));
            Assert.True(Affected("PineCone"));
            Assert.True(Affected("sapling_onion"));
            Assert.False(Affected("sapling_tuurnip"));
            Assert.False(Affected("sapling_carrot"));
        }

        [Fact]
        public void PlacementStripsTheGhostsNameAndCountsPickablesOnlyWhenIncluded()
        {
            Set("2 - Filters", "Whitelist", "sapling_carrot, RaspberryBush");
            // The CreativeMenu_ prefix is removed before matching, so the whitelist entry
            // sapling_carrot applies.
            Assert.Equal("CreativeMenu_sapling_carrot: Valid", Host.Execute("place CreativeMenu_sapling_carrot Meadows Swamp"));
            Assert.Equal("RaspberryBush: Valid", Host.Execute("place RaspberryBush Meadows Swamp pickable"));

            Set("1 - General", "IncludePickables", false);
            Assert.Equal("RaspberryBush: WrongBiome", Host.Execute("place RaspberryBush Meadows Swamp pickable"));
        }

        [Fact]
        public void TheReloadSkipsThePluginsOwnSaveAndAMissingFile()
        {
            Set("2 - Filters", "Blacklist", "*carrot");
            // A save made through Set must not trigger the reload message within 500 frames.
            Assert.False(RunFramesUntil("Configuration rechargée.", 500));

            EditFile("Enabled", "false");
            File.Delete(ConfigPath);
            Assert.False(RunFramesUntil("[Warning", 500));
            // The edit to Enabled was never loaded, since the file was deleted and no warning
            // appeared, so plants are still affected.
            Assert.True(Affected("sapling_turnip"));
        }
    }
}
