using System;
using System.IO;
using BepInEx;

namespace HtfExpanded
{
    /// <summary>
    /// The lifecycle points the plugin hangs off: server start, world load, save
    /// and UI bootstrap.
    /// </summary>
    public static class Hooks
    {
        private static bool _announced;

        private static bool IsServer()
        {
            // If the check throws, the code acts as the server, so loads and saves still run.
            try { return FishNet.InstanceFinder.IsServerStarted; } catch { return true; }
        }

        /// <summary>
        /// Loads the per-save data and sends the current state to the clients.
        /// </summary>
        public static void OnStartServer()
        {
            // The order matters: the per-save state is loaded before BroadcastState sends it, or
            // clients would get the previous values.
            try
            {
                Cfg.EnsureLoaded();
                Luck.LoadForCurrentSave();
                CatchStats.LoadForCurrentSave();
                CatchStats.LoadLifetime();
                Backpack.LoadForCurrentSave();
                Net.BroadcastState();
            }
            catch (Exception e) { Log.Ex("Hooks.OnStartServer", e); }
        }

        /// <summary>
        /// Builds the mod's menus and panels.
        /// </summary>
        public static void Bootstrap()
        {
            // Reports the state of the stand models in the log.
            try { StandModel.LogStatus(); } catch (Exception e) { Log.Ex("Hooks.Bootstrap.models", e); }

            try
            {
                Cfg.EnsureLoaded();
                DebugMenu.Bootstrap();
                CatchToast.Bootstrap();
                TrophiesMenu.Bootstrap();
                BackpackPanel.Bootstrap();
                ConfigPanel.Bootstrap();
            }
            catch (Exception e) { Log.Ex("Hooks.Bootstrap", e); }
        }

        /// <summary>
        /// Loading runs on every world load, but only on the server; clients get the state through
        /// the broadcast.
        /// </summary>
        public static void OnServerLoaded()
        {
            try
            {
                Cfg.EnsureLoaded();
                if (IsServer())
                {
                    Luck.LoadForCurrentSave();
                    CatchStats.LoadForCurrentSave();
                    CatchStats.LoadLifetime();
                    Backpack.LoadForCurrentSave();
                    Net.BroadcastState();
                }
                // Log this once, not once per world load: the banner is for the player log.
                if (!_announced)
                {
                    _announced = true;
                    Log.Info("How To Fish - Extended is active. Config: " + Cfg.Path);
                }
            }
            catch (Exception e) { Log.Ex("Hooks.OnServerLoaded", e); }
        }

        /// <summary>
        /// Moves mod files that were left inside the game's save folder into the
        /// mod's own folder.
        /// </summary>
        public static void BeforeLoadAllServers()
        {
            try
            {
                string root = UnityEngine.Application.persistentDataPath + "/Saves";
                if (!Directory.Exists(root)) return;
                // Searches only the top level of the save folder.
                string[] strays = Directory.GetFiles(root, "*.htfx.txt");
                if (strays.Length == 0) return;
                Directory.CreateDirectory(Luck.ModFolder);
                foreach (string from in strays)
                {
                    // Each file has its own try so one locked file does not stop the rest from
                    // moving.
                    try
                    {
                        string to = Luck.ModFolder + "/" + Path.GetFileName(from);
                        // File.Move fails when the target exists, so the mod folder copy is
                        // deleted first and the stray file wins.
                        if (File.Exists(to)) File.Delete(to);
                        File.Move(from, to);
                        Log.Warn("moved stray mod file out of the save folder: " + Path.GetFileName(from));
                    }
                    catch (Exception e) { Log.Ex("BeforeLoadAllServers move", e); }
                }
            }
            catch (Exception e) { Log.Ex("Hooks.BeforeLoadAllServers", e); }
        }

        /// <summary>
        /// Only the server writes; the check stops clients from overwriting the files with state
        /// they received.
        /// </summary>
        public static void OnSaveServer()
        {
            try
            {
                if (IsServer())
                {
                    Luck.SaveForCurrentSave();
                    CatchStats.SaveForCurrentSave();
                    CatchStats.SaveLifetime();
                    Backpack.SaveNow();
                }
            }
            catch (Exception e) { Log.Ex("Hooks.OnSaveServer", e); }
        }
    }
}
