/*
 * Sets up the add-on at load time and keeps the settings file in sync with edits made while the
 * game runs. Awake binds the settings, builds the plant filter, applies each Harmony patch class
 * on its own and starts a file watcher. Watcher events arrive on a background thread and only
 * queue a reload on the main thread. That reload compares the file's last-write time with
 * _lastWrite. RememberOwnWrite also updates _lastWrite after the add-on saves the file itself, so
 * such a save is not read back. OnDestroy undoes the watcher, the settings subscription and the
 * patches.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace PlantAnywhereReborn
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public sealed class PlantAnywhereRebornPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "fr.valheim.plantanywherereborn";
        public const string ModName = "PlantAnywhereReborn";
        public const string ModVersion = "1.0.0";
        public const string ModAuthor = "ZenbeDor";

        /// <summary>
        /// Static so that the filter and the patch classes can log without a plugin instance; it is
        /// assigned first in Awake, before anything that may log.
        /// </summary>
        internal static ManualLogSource Log;

        private Harmony _harmony;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Set on the watcher thread and cleared on the main thread, hence volatile; while it is
        /// true, further file events are dropped because a reload is already queued.
        /// </summary>
        private volatile bool _reloadPending;
        /// <summary>
        /// UTC last-write time of the settings file as of the last read or the add-on's own save; a
        /// reload that finds the same time does nothing.
        /// </summary>
        private DateTime _lastWrite;

        private void Awake()
        {
            Log = Logger;

            Settings.Bind(Config);
            Settings.Changed += RememberOwnWrite;
            // Must come after Settings.Bind, because Rebuild reads the whitelist and blacklist
            // entries that Bind creates.
            PlantFilter.Rebuild();

            ApplyPatches();
            SetupWatcher();

            Log.LogInfo($"{ModName} {ModVersion} par {ModAuthor} chargé.");
        }

        private void ApplyPatches()
        {
            _harmony = new Harmony(ModGuid);

            // Each class is patched separately, so the catch below covers one class at a time and
            // the other classes still get applied.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(PlantAnywhereRebornPlugin).Assembly))
            {
                if (!type.IsDefined(typeof(HarmonyPatch), false))
                {
                    continue;
                }

                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception e)
                {
                    // Un patch qui ne s'applique pas (jeu mis à jour, conflit de signature...)
                    // ne doit pas empêcher les autres fonctions de marcher.
                    Log.LogError($"Patch {type.Name} non appliqué, cette fonction est désactivée : {e.Message}");
                }
            }
        }

        private void SetupWatcher()
        {
            try
            {
                string path = Config.ConfigFilePath;
                _lastWrite = File.GetLastWriteTimeUtc(path);

                // Watches only the settings file's own name in its folder; Created and Renamed are
                // handled too, so replacing the file raises an event, not only writing into it.
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path))
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    IncludeSubdirectories = false
                };
                _watcher.Changed += OnConfigFileEvent;
                _watcher.Created += OnConfigFileEvent;
                _watcher.Renamed += OnConfigFileEvent;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Log.LogWarning($"Surveillance du fichier de config impossible (rechargement à chaud désactivé) : {e.Message}");
            }
        }

        private void OnConfigFileEvent(object sender, FileSystemEventArgs e)
        {
            // One save can raise several events; only the first queues a reload, and the others
            // return here until ReloadConfig clears the flag.
            if (_reloadPending)
            {
                return;
            }
            _reloadPending = true;
            // Le watcher tourne sur un thread secondaire : le rechargement passe par le
            // thread principal de l'application via ThreadingHelper.
            ThreadingHelper.Instance.StartSyncInvoke(ReloadConfig);
        }

        private void ReloadConfig()
        {
            // Cleared before any check, so an event that arrives during or after this reload can
            // queue another one.
            _reloadPending = false;
            try
            {
                string path = Config.ConfigFilePath;
                if (!File.Exists(path))
                {
                    return;
                }

                DateTime lastWrite = File.GetLastWriteTimeUtc(path);
                // An unchanged time means nothing was written since the last read or since the
                // add-on's own save, so reading the file again is skipped.
                if (lastWrite == _lastWrite)
                {
                    return;
                }
                _lastWrite = lastWrite;

                // Reload() déclenche SaveOnConfigSet : sans ça, chaque rechargement
                // réécrirait le fichier et bouclerait indéfiniment.
                bool previousSave = Config.SaveOnConfigSet;
                Config.SaveOnConfigSet = false;
                try
                {
                    Config.Reload();
                }
                finally
                {
                    Config.SaveOnConfigSet = previousSave;
                }

                Log.LogInfo("Configuration rechargée.");
            }
            catch (Exception e)
            {
                Log.LogWarning($"Rechargement de la config impossible : {e.Message}");
            }
        }

        private void RememberOwnWrite()
        {
            // With saving turned off, a change is not written to disk and there is no new file
            // time to remember; this is also the case for changes raised while ReloadConfig runs
            // Reload with saving off.
            if (!Config.SaveOnConfigSet)
            {
                return;
            }
            try
            {
                // Remembering the file time after a setting change means the watcher event caused
                // by the add-on's own save finds an unchanged time and is skipped.
                _lastWrite = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            }
            catch
            {
                // Ignoré : le fichier sera relu au prochain événement du watcher.
            }
        }

        /// <summary>
        /// The watcher stops raising events before its handlers are removed and it is disposed.
        /// After that, the settings handlers are dropped, and every patch made under ModGuid is
        /// removed.
        /// </summary>
        private void OnDestroy()
        {
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Changed -= OnConfigFileEvent;
                _watcher.Created -= OnConfigFileEvent;
                _watcher.Renamed -= OnConfigFileEvent;
                _watcher.Dispose();
                _watcher = null;
            }
            Settings.Unbind(Config);
            _harmony?.UnpatchSelf();
            _harmony = null;
        }
    }
}
