/*
 * Parses a chat-style line and dispatches on its first word, writing every result to the log.
 * Handle returns true only for a recognised command; empty input, an unknown word or a caught
 * exception give false. The luck and ascension branches store an optional integer argument, save
 * it and broadcast it, then report the level either way. The other branches ensure the config is
 * loaded before logging summaries, or write the config out.
 */
using System;

namespace HtfExpanded
{
    /// <summary>
    /// The player-facing commands:
    ///   /luck [N]              show the luck level, or set it on this save
    ///   /ascension [N]         show the ascension tier, or set it (alias /ascend)
    ///   /storage               backpack summary (alias /backpack)
    ///   /catches               catch statistics (alias /stats)
    ///   /htfx                  overview of the mod's state
    ///   /htfxreload            rewrite the config with the current values
    /// </summary>
    public static class Commands
    {
        public static bool Handle(string full)
        {
            try
            {
                if (string.IsNullOrEmpty(full)) return false;
                string text = full.Trim();
                // Strips a single leading slash, so "luck 5" and "/luck 5" behave the same, while
                // "//luck" keeps one slash and matches nothing.
                if (text.StartsWith("/", StringComparison.Ordinal)) text = text.Substring(1);
                // Splitting on spaces with empty entries removed turns "/luck   3" into ["luck",
                // "3"]; tabs are not separators.
                string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) return false;

                // Only the command word is lowercased, so "/LUCK" matches while arguments keep
                // their case.
                string cmd = parts[0].ToLowerInvariant();
                if (cmd == "luck")
                {
                    if (parts.Length >= 2)
                    {
                        int lvl;
                        // Invariant parsing accepts a sign, e.g. "-2". Any parsed int goes to
                        // Luck.Level with no range check here, and a non-number leaves the level
                        // unchanged while the command still reports it.
                        if (int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out lvl))
                        {
                            Luck.Level = lvl;
                            Luck.SaveForCurrentSave();
                            Net.BroadcastState();
                        }
                    }
                    // Reports after any assignment, so the output shows the value Luck.Level holds
                    // afterwards.
                    Log.Info("luck is level " + Luck.Level + " (" + Luck.ChanceMultiplier().ToString("0.00") + "x variant chance)");
                    return true;
                }
                if (cmd == "ascend" || cmd == "ascension")
                {
                    if (parts.Length >= 2)
                    {
                        int tier;
                        if (int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out tier))
                        {
                            Ascension.Level = tier;
                            Luck.SaveForCurrentSave();
                            Net.BroadcastState();
                        }
                    }
                    // The "0.##" format prints 1.5 as "1.5" and 2 as "2".
                    Log.Info("ascension tier " + Ascension.Level
                        + " (creature health x" + Ascension.HpMultiplier().ToString("0.##")
                        + ", fish value x" + Ascension.ValueMultiplier().ToString("0.##")
                        + ", +" + Ascension.LuckBonus() + " luck)");
                    return true;
                }
                if (cmd == "storage" || cmd == "backpack")
                {
                    Cfg.EnsureLoaded();
                    Log.Info(Backpack.Summary());
                    return true;
                }
                if (cmd == "catches" || cmd == "stats")
                {
                    Cfg.EnsureLoaded();
                    Log.Info(CatchStats.Summary());
                    return true;
                }
                if (cmd == "htfx")
                {
                    Cfg.EnsureLoaded();
                    Log.Info("How To Fish - Extended | luck " + Luck.Level
                        + " | extra gun tiers " + Cfg.ExtraGunTiers
                        + " | extra melee tiers " + Cfg.ExtraMeleeTiers
                        + " | variants " + (Cfg.EnableVariants ? "on" : "off")
                        + " | ascension tier " + Ascension.Level
                        + " | config " + Cfg.Path);
                    return true;
                }
                if (cmd == "htfxreload")
                {
                    Cfg.Write();
                    Log.Info("config rewritten with current values");
                    return true;
                }
            }
            catch (Exception e) { Log.Ex("Commands.Handle", e); }
            // Reached for unknown commands and after a logged exception.
            return false;
        }
    }
}
