using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// One place the mod should put a stand: which kiosk, on which island, where, and which way it faces.
    /// </summary>
    public sealed class Spot
    {
        /// <summary>Which stand - 'luck' (the Clover Charm one) or 'ascension' (the Ascension one).</summary>
        public string Kind;
        /// <summary>The island's own number, as OnlineIslandManager gives it.</summary>
        public int Island;
        /// <summary>World position - the stand's feet.</summary>
        public Vector3 Position;
        /// <summary>Degrees, about the world Y axis - which way the stand faces.</summary>
        public float Yaw;
        /// <summary>Free text, ignored when placing.</summary>
        public string Note;
    }

    /// <summary>
    /// Records and reads the spots the stands are placed on, per island.
    ///
    /// Format, one spot per line:
    ///
    ///     kind  island  x y z  yaw  [note ...]
    ///
    /// kind   'luck' or 'ascension'
    /// island the number OnlineIslandManager.CurIsland gives
    /// x y z  FEET position, in world space
    /// yaw    degrees, about world Y
    /// note   optional, everything after the sixth field
    ///
    /// A line that does not parse is logged and passed over.
    /// Numbers are written and parsed in the invariant culture.
    /// </summary>
    public static class Spots
    {
        /// <summary>
        /// Null means not loaded yet; All loads it on first read.
        /// </summary>
        private static List<Spot> _spots;

        /// <summary>Absolute path of the spot file.</summary>
        public static string Path
        {
            get { return Cfg.Dir + "/HowToFishExpanded/standspots.txt"; }
        }

        /// <summary>Every spot currently in force, loaded on first use and after Reload.</summary>
        public static List<Spot> All
        {
            get { if (_spots == null) Load(); return _spots; }
        }

        /// <summary>
        /// The island the player is on right now, by the game's own index (OnlineIslandManager.CurIsland - -1 when it cannot be
        /// read).
        /// </summary>
        public static int CurrentIsland
        {
            get { try { return OnlineIslandManager.CurIsland; } catch { return -1; } }
        }

        /// <summary>The spot the file has for exactly this island, or null - the built-in defaults are not looked at.</summary>
        public static Spot Saved(string kind, int island)
        {
            // Kind is matched case-insensitively, so 'Luck' in the file matches 'luck'.
            List<Spot> all = All;
            for (int i = 0; i < all.Count; i++)
                if (all[i].Island == island && string.Equals(all[i].Kind, kind, StringComparison.OrdinalIgnoreCase))
                    return all[i];
            return null;
        }

        /// <summary>The spot a stand goes on: your saved one if there is one, otherwise the default that ships with the mod.</summary>
        public static Spot For(string kind, int island)
        {
            // A saved spot always wins over a default for the same kind and island.
            return Saved(kind, island) ?? DefaultSpots.For(kind, island);
        }

        /// <summary>True when the spot a stand would use is the built-in default rather than one of yours.</summary>
        public static bool IsBuiltIn(string kind, int island)
        {
            return Saved(kind, island) == null && DefaultSpots.For(kind, island) != null;
        }

        /// <summary>Drops the cache and reads the file again.</summary>
        public static void Reload()
        {
            _spots = null;
            Load();
        }

        private static void Load()
        {
            // The list is reset before the file is read, so a missing or unreadable file leaves an
            // empty list rather than a null one.
            _spots = new List<Spot>();
            try
            {
                // No file means no saved spots; the defaults still apply through For.
                if (!File.Exists(Path)) return;

                string[] raw = File.ReadAllLines(Path);
                for (int i = 0; i < raw.Length; i++)
                {
                    string line = raw[i].Trim();
                    if (line.Length == 0 || line[0] == '#') continue;

                    // Splitting on runs of spaces and tabs lets hand-edited files line fields up
                    // freely.
                    string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length < 6)
                    {
                        Log.Warn("standspots.txt line " + (i + 1) + " ignored: expected at least 6 fields");
                        continue;
                    }

                    try
                    {
                        Spot s = new Spot();
                        s.Kind = f[0];
                        s.Island = int.Parse(f[1], CultureInfo.InvariantCulture);
                        s.Position = new Vector3(
                            float.Parse(f[2], CultureInfo.InvariantCulture),
                            float.Parse(f[3], CultureInfo.InvariantCulture),
                            float.Parse(f[4], CultureInfo.InvariantCulture));
                        s.Yaw = float.Parse(f[5], CultureInfo.InvariantCulture);
                        // The note is joined back with single spaces, so runs of whitespace inside
                        // it are not kept.
                        s.Note = f.Length > 6 ? string.Join(" ", f, 6, f.Length - 6) : "";
                        _spots.Add(s);
                    }
                    catch (Exception e)
                    {
                        Log.Warn("standspots.txt line " + (i + 1) + " ignored: " + e.Message);
                    }
                }

                Log.Info("read " + _spots.Count + " stand spot(s) from " + Path);
            }
            catch (Exception e) { Log.Ex("Spots.Load", e); }
        }

        /// <summary>Records or moves the spot for this kiosk on the island the player is standing on, and saves the file.</summary>
        public static bool Record(string kind, Vector3 position, float yaw, string note)
        {
            try
            {
                // A position within 0.1 of the origin is taken as an unread position, since
                // sqrMagnitude 0.01 is a distance of 0.1.
                if (position.sqrMagnitude < 0.01f)
                {
                    Log.Warn("did not save the " + kind + " spot: your position read as the world origin, which means it could not be read properly. Move, then try again.");
                    return false;
                }

                int island = CurrentIsland;
                // For can return a built-in default, which is not in All; Remove then finds
                // nothing and the log says "moved" anyway.
                Spot existing = For(kind, island);
                bool moved = existing != null;
                // At most one spot per kind and island is kept, so recording again replaces the
                // old line.
                if (moved) All.Remove(existing);

                Spot s = new Spot();
                s.Kind = kind;
                s.Island = island;
                s.Position = position;
                s.Yaw = yaw;
                s.Note = note ?? "";
                All.Add(s);
                if (!Write()) return false;

                Log.Info((moved ? "moved" : "recorded") + " the " + kind + " spot on island " + island
                         + " to " + position.ToString("0.00") + " facing " + yaw.ToString("0") + " degrees");
                return true;
            }
            catch (Exception e) { Log.Ex("Spots.Record", e); return false; }
        }

        /// <summary>Removes the saved spot for this kiosk on the given island.</summary>
        public static bool Forget(string kind, int island)
        {
            // Only a saved spot is removed; a built-in default for that island then takes over
            // again.
            Spot s = Saved(kind, island);
            if (s == null) return false;

            All.Remove(s);
            if (!Write()) return false;
            Log.Info("forgot the " + kind + " spot on island " + island);
            return true;
        }

        private static bool Write()
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(Path);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# How To Fish - Extended : where the mod's stands should stand.");
                sb.AppendLine("# Written by the debug menu, and safe to edit by hand.");
                sb.AppendLine("#");
                sb.AppendLine("#   kind  island  x y z  yaw  [note]");
                sb.AppendLine("#");
                sb.AppendLine("# kind is 'luck' or 'ascension'. Anything else is just a note to yourself");
                sb.AppendLine("# and is ignored when placing. island is the number the game uses, which");
                sb.AppendLine("# the debug menu shows you. yaw is the direction the stand faces, in");
                sb.AppendLine("# degrees. Delete a line to go back to automatic placement for it.");
                sb.AppendLine();

                // The order is by island, then kind by ordinal comparison, so the file comes out
                // the same however the spots were recorded.
                All.Sort(delegate(Spot a, Spot b) { return a.Island != b.Island ? a.Island.CompareTo(b.Island) : string.CompareOrdinal(a.Kind, b.Kind); });

                for (int i = 0; i < All.Count; i++)
                {
                    Spot s = All[i];
                    // Three decimals for position and one for yaw are what the file holds, so
                    // reading back gives values rounded to those.
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2:0.###} {3:0.###} {4:0.###} {5:0.#}{6}",
                        s.Kind, s.Island, s.Position.x, s.Position.y, s.Position.z, s.Yaw,
                        string.IsNullOrEmpty(s.Note) ? "" : "  " + s.Note));
                }

                File.WriteAllText(Path, sb.ToString());
                return true;
            }
            catch (Exception e) { Log.Ex("Spots.Write", e); return false; }
        }
    }
}
