using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HtfExample;
using UnityEngine;
using Xunit;

namespace HtfExpanded.Tests
{
    /// <summary>What the job tests share: a Host on a fresh data folder, and reads of the world it runs.</summary>
    internal static class JobsHost
    {
        public const byte Cod = 10;

        public static string NewDir()
        {
            return Path.Combine(Path.GetTempPath(), "htfx-jobs", Guid.NewGuid().ToString("N"));
        }

        /// <summary>A Host whose config file holds these KEY=value lines (none: the plug-in writes its defaults).</summary>
        public static Host Start(params string[] cfg)
        {
            string dir = NewDir();
            StubEngine.DataFolder = dir;
            // A file at the current version is read as it stands.
            if (cfg.Length > 0)
                File.WriteAllText(Cfg.Path, "ConfigVersion=" + Cfg.Version + "\n" + string.Join("\n", cfg) + "\n");
            return new Host(dir);
        }

        /// <summary>Only this species bites.</summary>
        public static void Only(Host h, byte id) { h.Water.SpeciesIds.RemoveAll(s => s != id); }

        /// <summary>The creatures hanging on the host's rod.</summary>
        public static Creature[] OnLine(Host h)
        {
            return UnityEngine.Object.FindObjectsByType<Creature>(FindObjectsInactive.Exclude).Where(c => c.AttachedRod == h.Rod).ToArray();
        }

        /// <summary>The first item caught lands in slot 4 (key 3): the rod, gun and blade take the first three.</summary>
        public static Item Caught(Host h) { return h.Player.Inventory._items[3]; }

        /// <summary>The plug-in's stand of this type name, or null.</summary>
        public static Purchasable Stand(string type)
        {
            return UnityEngine.Object.FindObjectsByType<Purchasable>(FindObjectsInactive.Include).FirstOrDefault(p => p.GetType().Name == type);
        }

        public static bool Shows(string text) { return StubScreen.Lines.Any(l => l.Contains(text)); }

        /// <summary>The number a pattern's first group matches in the text.</summary>
        public static float Num(string text, string pattern)
        {
            Match m = Regex.Match(text, pattern);
            Assert.True(m.Success, "'" + pattern + "' not in:\n" + text);
            return float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
