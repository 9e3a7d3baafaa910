/*
 * What every test starts from: a fresh temporary game folder, standard output captured, and the
 * plug-in loaded there by the example host, as the mod loader would; the plug-in is destroyed and
 * the folder removed at the end. The settings, the filter and the patches are static, so the tests
 * run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PlantAnywhereReborn.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlantAnywhereReborn.Tests
{
    public abstract class PluginTest : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        protected readonly string GameFolder = Directory.CreateTempSubdirectory().FullName;
        protected readonly StringWriter Output = new StringWriter();
        protected ExampleHost Host;

        protected PluginTest()
        {
            Console.SetOut(Output);
            Host = new ExampleHost(GameFolder);
        }

        protected string ConfigPath => Path.Combine(GameFolder, "BepInEx", "config", "fr.valheim.plantanywherereborn.cfg");

        /// <summary>
        /// Sets an entry in code, as another mod would through Config.Bind of the same key.
        /// </summary>
        protected void Set<T>(string section, string key, T value)
        {
            Host.Plugin.Config.Bind(section, key, value, "").Value = value;
        }

        /// <summary>
        /// Rewrites one line of the settings file while the game runs, as a user would. The file
        /// system's clock is coarse, so the write time is moved on to stand apart from the
        /// plug-in's own save just before.
        /// </summary>
        protected void EditFile(string key, string value)
        {
            File.WriteAllLines(ConfigPath, File.ReadAllLines(ConfigPath)
                .Select(line => line.StartsWith(key + " =") ? $"{key} = {value}" : line));
            File.SetLastWriteTimeUtc(ConfigPath, DateTime.UtcNow.AddSeconds(1));
        }

        /// <summary>
        /// Runs frames until the output holds the text, for a bounded time; says whether it came.
        /// </summary>
        protected bool RunFramesUntil(string text, int milliseconds = 5000)
        {
            return SpinWait.SpinUntil(() =>
            {
                Host.Frame();
                return Output.ToString().Contains(text);
            }, milliseconds);
        }

        public void Dispose()
        {
            Host.Unload();
            Console.SetOut(_console);
            Directory.Delete(GameFolder, true);
        }
    }
}
