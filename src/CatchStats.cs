/*
 * Tracks every fish that reaches an inventory in two per-species ledgers keyed case-insensitively:
 * one rebuilt for each world and one kept across worlds. Each ledger holds, per tier, a catch
 * count and the heaviest weight, plus a summed worth. RecordCatch updates both ledgers and then
 * rewrites both text files in the mod folder. LoadForCurrentSave and LoadLifetime rebuild the
 * ledgers from those files, and GetOrCreate and LoadFile adapt records whose tier width differs
 * from the current tier list. A new per-save best sets a toast that a persistent CatchToast object
 * draws on each OnGUI call until it expires, so Bootstrap must have run for toasts to appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using FishNet.Managing.Object;
using FishNet.Object;
using UnityEngine;

namespace HtfExpanded
{
    /// <summary>Per-species tier breakdown.</summary>
    public sealed class SpeciesRecord
    {
        public string Species;
        /// <summary>
        /// Slot 0 holds ordinary fish and slot t &gt; 0 holds tier Variants.Tiers[t-1], so the
        /// array is one longer than the tier list; for example, 3 tiers give length 4.
        /// </summary>
        public int[] TierCounts;
        /// <summary>
        /// Heaviest weight per slot, parallel to TierCounts; it stays 0 until a catch with a
        /// positive weight arrives.
        /// </summary>
        public float[] TierBestWeight;
        /// <summary>
        /// Worth summed over all tiers, kept from wrapping by SaturateAdd.
        /// </summary>
        public long TotalWorth;

        public SpeciesRecord(string species, int tiers)
        {
            Species = species;
            TierCounts = new int[tiers + 1];
            TierBestWeight = new float[tiers + 1];
        }

        /// <summary>
        /// Recomputed on every read by summing every slot; the total is not cached.
        /// </summary>
        public int TotalCaught
        {
            get
            {
                int n = 0;
                for (int i = 0; i < TierCounts.Length; i++) n += TierCounts[i];
                return n;
            }
        }
    }

    /// <summary>
    /// Records every fish that reaches someone's inventory (via
    /// <see cref="RecordCatch"/>). Keeps two ledgers:
    ///   - PerSave: what THIS world has caught, fresh for every world
    ///   - Lifetime: across every world, so you can look back
    /// Both are per-tier, so "your best Golden Trout" is meaningful.
    /// </summary>
    public static class CatchStats
    {
        /// <summary>
        /// Both dictionaries are replaced with new instances on load or reset, so references held
        /// elsewhere go stale after those calls.
        /// </summary>
        public static Dictionary<string, SpeciesRecord> PerSave = new Dictionary<string, SpeciesRecord>(StringComparer.OrdinalIgnoreCase);
        public static Dictionary<string, SpeciesRecord> Lifetime = new Dictionary<string, SpeciesRecord>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// World name captured by LoadForCurrentSave and used by SaveForCurrentSave when the live
        /// save name reads empty.
        /// </summary>
        private static string _saveName = "";

        /// <summary>
        /// Loads the config before reading the tier list length.
        /// </summary>
        private static int TierCount()
        {
            Cfg.EnsureLoaded();
            return Variants.Tiers.Length;
        }

        private static SpeciesRecord GetOrCreate(Dictionary<string, SpeciesRecord> dict, string species)
        {
            SpeciesRecord rec;
            if (!dict.TryGetValue(species, out rec))
            {
                rec = new SpeciesRecord(species, TierCount());
                dict[species] = rec;
            }
            else if (rec.TierCounts.Length != TierCount() + 1)
            {
                // Tier list was edited between builds - widen the arrays.
                SpeciesRecord grown = new SpeciesRecord(species, TierCount());
                // Copies only the overlapping slots: a stored length of 3 with 4 tiers now fills
                // slots 0-2 and leaves 3-4 at zero, while a shrunk list drops the higher slots.
                for (int i = 0; i < rec.TierCounts.Length && i < grown.TierCounts.Length; i++)
                {
                    grown.TierCounts[i] = rec.TierCounts[i];
                    grown.TierBestWeight[i] = rec.TierBestWeight[i];
                }
                grown.TotalWorth = rec.TotalWorth;
                rec = grown;
                // The widened record replaces the old one in the dictionary, so the next lookup
                // finds the current width.
                dict[species] = rec;
            }
            return rec;
        }

        /// <summary>"Trout(Clone)" -> "Trout". Falls back to the class name.</summary>
        public static string SpeciesOf(Item item)
        {
            if (item == null) return "?";
            string n = item.name;
            // A name that begins with "(Clone)" (paren 0) is kept whole; only an empty name falls
            // back to the type name.
            int paren = n.IndexOf("(Clone)");
            if (paren > 0) n = n.Substring(0, paren).Trim();
            return string.IsNullOrEmpty(n) ? item.GetType().Name : n;
        }

        /// <summary>Called once per fish the instant it lands in inventory.</summary>
        public static void RecordCatch(Item item)
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnableCatchStats) return;
                // Only Creature items count, so a null item or any other item type returns without
                // touching either ledger.
                if (item == null || !(item is Creature)) return; // fish only, chests don't count

                string species = SpeciesOf(item);
                // Clamping keeps the index inside 0..TierCount(), which is valid because the
                // arrays have TierCount()+1 slots; out-of-range tiers land in slot 0 or the last
                // slot.
                int tier = Mathf.Clamp(Variants.TierOf(item), 0, TierCount());
                float weight;
                // A failed read counts as weight 0, which never beats a stored best because bests
                // start at 0.
                try { weight = item._syncedRandomWeight.Value; } catch { weight = 0f; }
                int worth;
                try { worth = item.TotalWorth; } catch { worth = 0; }

                // Only the per-save ledger decides a new best. The first fish of weight 1.2 in a
                // fresh world raises the toast even if the lifetime best for that tier is 2.0.
                bool newBest = false;
                SpeciesRecord per = GetOrCreate(PerSave, species);
                per.TierCounts[tier]++;
                if (weight > per.TierBestWeight[tier])
                {
                    per.TierBestWeight[tier] = weight;
                    newBest = true;
                }

                SpeciesRecord life = GetOrCreate(Lifetime, species);
                life.TierCounts[tier]++;
                // The lifetime best is raised silently, with no toast or log flag.
                if (weight > life.TierBestWeight[tier]) life.TierBestWeight[tier] = weight;
                per.TotalWorth = SaturateAdd(per.TotalWorth, worth);
                life.TotalWorth = SaturateAdd(life.TotalWorth, worth);

                Log.Info("caught " + species
                    + (tier > 0 ? " (" + Variants.Tiers[tier - 1].Name + ")" : " (ordinary)")
                    + "  weight " + weight.ToString("0.000") + "x"
                    + "  worth $" + worth.ToString("N0")
                    + (newBest ? "  [new best]" : ""));

                if (newBest)
                {
                    string label = tier > 0 ? Variants.Tiers[tier - 1].Name + " " + species : species;
                    Toast("New best: " + label + "  " + weight.ToString("0.000") + "x");
                }

                // Save right away: the file for this save and the lifetime file.
                SaveForCurrentSave();
                // Both files are rewritten in full on each catch, after both ledgers are updated.
                SaveLifetime();
            }
            catch (Exception ex) { Log.Ex("CatchStats.RecordCatch", ex); }
        }

        /// <summary>Adds worth, bounded at long.MaxValue instead of wrapping negative.</summary>
        private static long SaturateAdd(long a, int b)
        {
            // Zero or negative worth leaves the total unchanged.
            if (b <= 0) return a;
            // Comparing before adding avoids overflow: with a = long.MaxValue - 5 and b = 10, the
            // result is long.MaxValue.
            if (a > long.MaxValue - b) return long.MaxValue;
            return a + b;
        }

        // ---- top-centre toast (overlay, does not eat clicks) ----------
        private static string _toastText;
        private static float _toastUntil;
        private static GUIStyle _toastStyle;

        public static void Toast(string text)
        {
            _toastText = text;
            // Unscaled time keeps pauses and time scaling from stretching the display, and a newer
            // toast replaces any current one.
            _toastUntil = Time.unscaledTime + Cfg.CatchToastDuration;
        }

        public static void DrawToast()
        {
            if (string.IsNullOrEmpty(_toastText) || Time.unscaledTime >= _toastUntil) return;
            // The style is built lazily here because Unity only allows GUI.skin to be read inside
            // OnGUI.
            if (_toastStyle == null)
            {
                _toastStyle = new GUIStyle(GUI.skin.label);
                _toastStyle.fontSize = 20;
                _toastStyle.normal.textColor = new Color(1f, 0.85f, 0.2f);
            }
            GUIContent c = new GUIContent(_toastText);
            float w = 640f, h = 44f;
            // Centres a 640-pixel box; on a screen narrower than that, x goes negative.
            float x = (Screen.width - w) / 2f;
            float y = 76f; // top centre
            GUI.Box(new Rect(x, y, w, h), GUIContent.none);
            Vector2 sz = _toastStyle.CalcSize(c);
            // The label is offset to centre the measured text, and text wider than the box gets
            // offset 0.
            GUI.Label(new Rect(x + Mathf.Max(0f, (w - sz.x) / 2f), y + 4f, w, h - 8f), c, _toastStyle);
        }

        // ---- persistence --------------------------------------------------
        private static string ModFolder { get { return Luck.ModFolder; } }
        /// <summary>
        /// The world name is used as-is in the file name.
        /// </summary>
        private static string PerSavePath(string saveName) { return ModFolder + "/" + saveName + ".catches.dat"; }
        private static string LifetimePath() { return ModFolder + "/lifetime.catches.dat"; }

        private static string CurrentSaveName()
        {
            try
            {
                SaveManager.ServerSaveObject so = SaveManager.CurServerSave;
                // An empty string means no identifiable world, and callers treat it as nothing to
                // load or save.
                return so != null && !string.IsNullOrEmpty(so.Name) ? so.Name : "";
            }
            catch { return ""; }
        }

        /// <summary>Called on every world switch: fresh PerSave, then load this world's file.</summary>
        public static void LoadForCurrentSave()
        {
            try
            {
                _saveName = CurrentSaveName();
                // The ledger is cleared before loading, so a world without a file starts empty,
                // and a failed load leaves it empty rather than holding the previous world's data.
                PerSave = new Dictionary<string, SpeciesRecord>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrEmpty(_saveName))
                {
                    string path = PerSavePath(_saveName);
                    if (File.Exists(path)) PerSave = LoadFile(path);
                }
                Log.Info("catch stats: " + TotalCaught(PerSave) + " caught this save ('" + _saveName + "')");
            }
            catch (Exception ex) { Log.Ex("CatchStats.LoadForCurrentSave", ex); }
        }

        public static void SaveForCurrentSave()
        {
            try
            {
                string s = CurrentSaveName();
                // Falls back to the name captured at load; if both names are empty, nothing is
                // written.
                if (string.IsNullOrEmpty(s)) s = _saveName;
                if (string.IsNullOrEmpty(s)) return;
                Directory.CreateDirectory(ModFolder);
                WriteFile(PerSavePath(s), PerSave);
            }
            catch (Exception ex) { Log.Ex("CatchStats.SaveForCurrentSave", ex); }
        }

        public static void LoadLifetime()
        {
            try
            {
                // Cleared first so a missing or failing file leaves an empty lifetime ledger.
                Lifetime = new Dictionary<string, SpeciesRecord>(StringComparer.OrdinalIgnoreCase);
                string path = LifetimePath();
                if (File.Exists(path)) Lifetime = LoadFile(path);
            }
            catch (Exception ex) { Log.Ex("CatchStats.LoadLifetime", ex); }
        }

        public static void SaveLifetime()
        {
            try
            {
                Directory.CreateDirectory(ModFolder);
                WriteFile(LifetimePath(), Lifetime);
            }
            catch (Exception ex) { Log.Ex("CatchStats.SaveLifetime", ex); }
        }

        public static void ResetForCurrentSave()
        {
            // Only the per-save ledger is cleared; the lifetime totals stay, and the save's file
            // is overwritten with an empty ledger.
            PerSave = new Dictionary<string, SpeciesRecord>(StringComparer.OrdinalIgnoreCase);
            SaveForCurrentSave();
        }

        public static int TotalCaught(Dictionary<string, SpeciesRecord> dict)
        {
            int n = 0;
            foreach (SpeciesRecord r in dict.Values) n += r.TotalCaught;
            return n;
        }

        /// <summary>
        /// Writes a header line, "v=1", then one line per species as
        /// name=worth|count0..countN|best0..bestN; with 2 tiers a line reads, for example,
        /// Trout=150|4|1|0|1.2|0.9|0. The invariant culture keeps the decimal point the same on
        /// every locale.
        /// </summary>
        private static void WriteFile(string path, Dictionary<string, SpeciesRecord> dict)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("# How To Fish - Extended catch stats. Safe to delete.");
            sb.AppendLine("v=1");
            foreach (KeyValuePair<string, SpeciesRecord> kv in dict)
            {
                SpeciesRecord r = kv.Value;
                sb.Append(kv.Key).Append('=').Append(r.TotalWorth.ToString(CultureInfo.InvariantCulture));
                for (int i = 0; i < r.TierCounts.Length; i++) sb.Append('|').Append(r.TierCounts[i]);
                for (int i = 0; i < r.TierBestWeight.Length; i++) sb.Append('|').Append(r.TierBestWeight[i].ToString("0.####", CultureInfo.InvariantCulture));
                sb.AppendLine();
            }
            File.WriteAllText(path, sb.ToString());
        }

        private static Dictionary<string, SpeciesRecord> LoadFile(string path)
        {
            Dictionary<string, SpeciesRecord> dict = new Dictionary<string, SpeciesRecord>(StringComparer.OrdinalIgnoreCase);
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int eq = line.IndexOf('=');
                // Skips lines without '=' and lines whose key is empty.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                // The version line is skipped and its value is not checked.
                if (key == "v") continue;
                string[] parts = line.Substring(eq + 1).Split('|');
                if (parts.Length < 1) continue;
                long worth;
                // An unparsable worth is read as 0, and the rest of the line is still loaded.
                if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out worth)) worth = 0;

                // The file's tier width isn't stored but follows from the field count (counts,
                // then bests); the overlap with the current list's width is read.
                int width = (parts.Length - 1) / 2;
                // A line with worth, 3 counts and 3 bests has 7 parts, so width is 3. With 4 tiers
                // now, the arrays have 5 slots and tiers is 3, so slots 3-4 stay zero; extra
                // stored fields beyond the current width are ignored.
                int tiers = Math.Min(TierCount() + 1, width);
                SpeciesRecord rec = new SpeciesRecord(key, TierCount());
                rec.TotalWorth = worth;
                for (int t = 0; t < tiers; t++)
                {
                    int c;
                    if (int.TryParse(parts[t + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out c))
                        rec.TierCounts[t] = Math.Max(0, c);
                }
                for (int t = 0; t < tiers; t++)
                {
                    float w;
                    if (float.TryParse(parts[t + 1 + width], NumberStyles.Float, CultureInfo.InvariantCulture, out w))
                        rec.TierBestWeight[t] = Math.Max(0f, w);
                }
                // Keys are compared case-insensitively, so a repeated species keeps its last line.
                dict[key] = rec;
            }
            return dict;
        }

        /// <summary>One-line summary of this save's and lifetime catch counts.</summary>
        public static string Summary()
        {
            // Errors are turned into a message instead of being thrown, and the species list comes
            // from the per-save ledger only.
            try
            {
                Cfg.EnsureLoaded();
                int save = TotalCaught(PerSave);
                int life = TotalCaught(Lifetime);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("catch stats: ").Append(save).Append(" this save, ").Append(life).Append(" lifetime");
                if (PerSave.Count > 0)
                {
                    sb.Append(" | species:");
                    foreach (SpeciesRecord r in PerSave.Values) sb.Append(' ').Append(r.Species).Append(" x").Append(r.TotalCaught);
                }
                return sb.ToString();
            }
            catch (Exception ex) { return "catch stats unavailable: " + ex.Message; }
        }
    }

    /// <summary>"New best" toast. Lives on its own tiny object so it
    /// draws every frame on its own.</summary>
    public sealed class CatchToast : MonoBehaviour
    {
        private static CatchToast _instance;

        /// <summary>
        /// Repeat calls are ignored once an instance exists, and nothing is created while catch
        /// stats are disabled. DontDestroyOnLoad keeps the object across scene loads.
        /// </summary>
        public static void Bootstrap()
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnableCatchStats) return;
                if (_instance != null) return;
                GameObject go = new GameObject("HTFX_CatchToast");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<CatchToast>();
            }
            catch (Exception ex) { Log.Ex("CatchToast.Bootstrap", ex); }
        }

        /// <summary>
        /// Unity may call OnGUI several times per frame, and DrawToast returns immediately when no
        /// toast is active.
        /// </summary>
        void OnGUI()
        {
            try { CatchStats.DrawToast(); }
            catch (Exception ex) { Log.Ex("CatchToast.OnGUI", ex); }
        }
    }
}
