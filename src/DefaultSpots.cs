/*
 * Holds a fixed table of stand spots and looks one up by kind and island, returning nothing when
 * the config turns built-in spots off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// The built-in stand spots, one per kind and island, used when the config
    /// allows them.
    /// </summary>
    public static class DefaultSpots
    {
        /// <summary>
        /// Island 0 has a luck stand and an ascension stand, while islands 1 to 4 have only a luck
        /// stand, so For("ascension", 1) returns null.
        /// </summary>
        private static readonly Spot[] _table = new Spot[]
        {
            new Spot { Kind = "luck", Island = 0, Position = new Vector3(-202.945f, 2.077f, 596.954f), Yaw = 0f, Note = "built-in" },
            new Spot { Kind = "ascension", Island = 0, Position = new Vector3(-204.289f, 4.327f, 601.248f), Yaw = 0f, Note = "built-in" },
            new Spot { Kind = "luck", Island = 1, Position = new Vector3(497.957f, 0.854f, -101.083f), Yaw = 0f, Note = "built-in" },
            new Spot { Kind = "luck", Island = 2, Position = new Vector3(118.157f, 0.769f, -949.165f), Yaw = 0f, Note = "built-in" },
            new Spot { Kind = "luck", Island = 3, Position = new Vector3(-802.573f, 1.901f, -592.989f), Yaw = 0f, Note = "built-in" },
            new Spot { Kind = "luck", Island = 4, Position = new Vector3(-1473.923f, 3.932f, 240.695f), Yaw = 0f, Note = "built-in" },
        };

        /// <summary>All built-in stands.</summary>
        public static IEnumerable<Spot> All { get { return _table; } }

        public static int Count { get { return _table.Length; } }

        /// <summary>
        /// Returns the first entry with the exact island and a case-insensitive kind, e.g.
        /// For("LUCK", 2) gives the spot at (118.157, 0.769, -949.165). The table's own instance is
        /// returned, so changes made to it persist for later lookups.
        /// </summary>
        public static Spot For(string kind, int island)
        {
            Cfg.EnsureLoaded();
            if (!Cfg.UseBuiltInStandSpots) return null;
            for (int i = 0; i < _table.Length; i++)
                if (_table[i].Island == island
                    && string.Equals(_table[i].Kind, kind, StringComparison.OrdinalIgnoreCase))
                    return _table[i];
            return null;
        }
    }
}
