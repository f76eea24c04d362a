using System;
using System.IO;
using System.Globalization;
using UnityEngine;

namespace HtfExpanded
{
    // Luck.
    //
    // A purchasable level that raises the chance of rolling a fish variant.
    //
    // Kept in a sidecar file in the mod folder rather than inside the save. The
    // sidecar is named after the save it was written for, so loading one save
    // does not inherit another save's level.
    public static class Luck
    {
        // The bought level, kept between 0 and the configured cap.
        private static int _level;

        public static int Level
        {
            get { return _level; }
            // Both the setter and the loaded file go through this clamp, so a hand-edited sidecar
            // with a negative or oversized value ends up between 0 and the cap.
            set { Cfg.EnsureLoaded(); _level = Mathf.Clamp(value, 0, Cfg.LuckMaxLevel); }
        }

        // The level rolls actually use: the bought level plus the ascension
        // bonus, capped at the configured maximum.
        public static int EffectiveLevel
        {
            // The bonus is added before clamping, so a bought level already at the cap gains
            // nothing from ascension.
            get { Cfg.EnsureLoaded(); return Mathf.Clamp(_level + Ascension.LuckBonus(), 0, Cfg.LuckMaxLevel); }
        }

        public static int CostForNextLevel()
        {
            Cfg.EnsureLoaded();
            // -1 means the cap is reached; TryBuy treats any negative cost as a refusal.
            if (_level >= Cfg.LuckMaxLevel) return -1;
            // Grows per level, doubles every step interval, and past the early
            // levels the late multiplier is applied on top.
            double basic = Cfg.LuckBaseCost * Math.Pow(Cfg.LuckCostGrowth, _level);
            // Integer division makes the doubling stepwise: with an interval of 5, levels 0 to 4
            // get no doubling, levels 5 to 9 get one doubling and levels 10 to 14 get two.
            if (Cfg.LuckCostStepInterval > 0) basic *= Math.Pow(2.0, _level / Cfg.LuckCostStepInterval);
            if (_level >= Cfg.LuckCostEarlyLevels) basic *= Cfg.LuckCostLateMultiplier;
            // Large levels can push the double past int range, so it saturates at int.MaxValue
            // rather than wrapping negative on the cast.
            return basic > int.MaxValue ? int.MaxValue : (int)basic;
        }

        // How much more likely a variant is at the current level than at level 0.
        public static float ChanceMultiplier()
        {
            return ChanceMultiplierAt(EffectiveLevel);
        }

        public static float ChanceMultiplierAt(int level)
        {
            try
            {
                float baseChance = Rolls.TotalVariantChance(0);
                // A zero base chance would divide by zero, so with no variants possible at level 0
                // the multiplier is reported as 1.
                if (baseChance <= 0f) return 1f;
                // Example: base chances summing to 0.02 at level 0 and 0.05 at this level give a
                // multiplier of 2.5.
                return Rolls.TotalVariantChance(level) / baseChance;
            }
            catch { return 1f; }
        }

        public static string ModFolder
        {
            get { return Application.persistentDataPath + "/HowToFishExpanded"; }
        }

        // "Save A.luck.dat". One file per save, so loading Save B never gives it
        // Save A's level.
        private static string SidecarPath(string saveName)
        {
            return ModFolder + "/" + saveName + ".luck.dat";
        }

        private static string LegacySidecarPath(string saveName)
        {
            return ModFolder + "/" + saveName + ".htfx.txt";
        }

        private static string CurrentSaveName()
        {
            try
            {
                var s = SaveManager.CurServerSave;
                // An empty name means no save is active, and callers skip all file work when they
                // see it.
                return (s != null && !string.IsNullOrEmpty(s.Name)) ? s.Name : "";
            }
            catch { return ""; }
        }

        // Load the level and ascension tier for whatever save is active now.
        public static void LoadForCurrentSave()
        {
            try
            {
                Cfg.EnsureLoaded();
                // The level is reset before anything is read, so a missing or unreadable file
                // never leaves the previous save's level in place.
                _saveName = CurrentSaveName();
                _level = 0;
                Ascension.Level = 0;

                if (string.IsNullOrEmpty(_saveName))
                {
                    return;
                }

                string path = SidecarPath(_saveName);
                if (!File.Exists(path))
                {
                    // Older installs wrote the file under a different name.
                    string legacy = LegacySidecarPath(_saveName);
                    if (File.Exists(legacy)) { path = legacy; }
                    else { Log.Info("no luck data for save '" + _saveName + "', starting at 0"); return; }
                }

                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    int eq = line.IndexOf('=');
                    // Lines without '=' or starting with it are skipped, which also skips the '#'
                    // header line the writer emits.
                    if (eq <= 0) { continue; }
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    int n;
                    // Invariant culture keeps the parse independent of the player's locale.
                    // Unparsable values are ignored and keep the reset 0.
                    if (!int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) { continue; }
                    // Assigning through Level rather than _level applies the 0-to-cap clamp to the
                    // stored value.
                    if (key.Equals("luck", StringComparison.OrdinalIgnoreCase)) Level = n;
                    else if (key.Equals("ascension", StringComparison.OrdinalIgnoreCase)) Ascension.Level = n;
                }
                Log.Info("loaded luck " + _level + ", ascension " + Ascension.Level + " for save '" + _saveName + "'");
            }
            catch (Exception e) { Log.Ex("Luck.LoadForCurrentSave", e); }
        }

        // Write the level for the active save, or for the one loaded last.
        public static void SaveForCurrentSave()
        {
            try
            {
                string name = CurrentSaveName();
                // Falls back to the last loaded name so a save written after the live save has
                // gone still lands in the right file.
                if (string.IsNullOrEmpty(name)) name = _saveName;
                if (string.IsNullOrEmpty(name)) return;
                Directory.CreateDirectory(ModFolder);
                // The whole file is rewritten each time, and only the current-name file, so a
                // legacy-named file is read but never updated.
                File.WriteAllText(SidecarPath(name),
                    "# How To Fish - Extended. Safe to delete; only stores mod progress.\r\n" +
                    "luck=" + _level + "\r\n" +
                    "ascension=" + Ascension.Level + "\r\n");
            }
            catch (Exception e) { Log.Ex("Luck.SaveForCurrentSave", e); }
        }

        // Server-side: charge for the next level. Refused at the cap or when short.
        public static bool TryBuy(Player buyer)
        {
            try
            {
                Cfg.EnsureLoaded();
                int cost = CostForNextLevel();
                if (cost < 0)
                {
                    Log.Info("luck purchase refused: already at the maximum level (" + Cfg.LuckMaxLevel + ")");
                    return false;
                }
                // Affordability is checked before the charge, so a refused purchase leaves both
                // the money and the level untouched.
                if (!MoneyManager.CanAfford(cost, Currency.Doubloons))
                {
                    Log.Info("luck purchase refused: cannot afford $" + cost);
                    return false;
                }
                MoneyManager.RemoveMoney(cost, buyer, Currency.Doubloons);
                // The level is raised after the charge. It is then written to disk and broadcast,
                // so clients and the sidecar agree with the server.
                Level = _level + 1;
                SaveForCurrentSave();
                Net.BroadcastState();
                Log.Info("luck purchased, now level " + _level);
                return true;
            }
            catch (Exception e) { Log.Ex("Luck.TryBuy", e); return false; }
        }

        private static string _saveName = "";
    }
}
