/*
 * Holds the mod's credit data as static tables: author and tester entries built through
 * CreditEntry, plain thank-you lines, and a check for whether any testers are listed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace HtfExpanded
{
    public sealed class CreditEntry
    {
        public readonly string Name;   // how they want their name presented
        public readonly string Note;   // what they did (tiny line under the name)

        public CreditEntry(string name) : this(name, null) { }

        public CreditEntry(string name, string note)
        {
            // Null or empty names become "?" so every entry has display text; other names are
            // trimmed, so a name of only spaces ends up empty rather than "?".
            Name = string.IsNullOrEmpty(name) ? "?" : name.Trim();
            // Missing notes are stored as null, never as an empty string, so callers can test for
            // a note with a null check.
            Note = string.IsNullOrEmpty(note) ? null : note.Trim();
        }
    }

    public static class Credits
    {
        public const string ModName = "How To Fish - Extended";

        public static readonly CreditEntry[] Authors = new[]
        {
            new CreditEntry("Author A", "made the mod"),
        };

        public static readonly CreditEntry[] Testers = new[]
        {
            new CreditEntry("Tester A", "Mod and helping around the Discord server"),
            new CreditEntry("Tester B", "HP BUG FINDER"),
            new CreditEntry("Tester C", "Helping in the discord"),
            new CreditEntry("Tester D", "Mod and supporting since the start"),
        };

        public static readonly string[] Thanks = new[]
        {
            "Everyone in the Discord who tested builds and sent logs back.",
            "Dazed Games, for a game worth modding.",
        };

        /// <summary>
        /// False when the array is null or has no entries; with the four entries above it is true.
        /// </summary>
        public static bool HasTesters => Testers != null && Testers.Length != 0;
    }
}
