using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// One size tier of a fish. Tier 0 is ordinary and has no entry; tier n is Variants.Tiers[n - 1].
    /// </summary>
    public sealed class VariantTier
    {
        public string Name, Color;
        public float MinWeight, MaxWeight, WorthMulti;
        // The tier's chance at zero luck, and its share of the odds at the luck curve's knee.
        public float ChanceAtLuck0, ChanceAtMaxLuck;

        public VariantTier(string name, string color, float min, float max, float worth, float chanceAtLuck0, float chanceAtMaxLuck)
        {
            Name = name; Color = color; MinWeight = min; MaxWeight = max; WorthMulti = worth;
            ChanceAtLuck0 = chanceAtLuck0; ChanceAtMaxLuck = chanceAtMaxLuck;
        }
    }

    /// <summary>
    /// Fish size variants: Plump through Mythic.
    ///
    /// The tier is read straight off the creature's synced weight, which Rolls sets once at
    /// spawn, so every machine and every save agrees on it with nothing extra stored.
    /// </summary>
    public static class Variants
    {
        private static int _lookupsLogged;

        // Ordered by rarity; the weight ranges touch, so every weight from Plump up has a tier.
        // Mythic stays under 25x, which would draw at FishScaleMax 5.
        public static VariantTier[] Tiers = new VariantTier[]
        {
            new VariantTier("Plump",  "#8BC34A", 1.2f, 1.5f, 1.5f, 0.10f, 0.30f),
            new VariantTier("Hefty",  "#4FC3F7", 1.5f, 2.5f, 2.5f, 0.05f, 0.27f),
            new VariantTier("Trophy", "#BA68C8", 2.5f, 5f, 5f, 0.02f, 0.20f),
            new VariantTier("Golden", "#FFC107", 5f, 10f, 10f, 0.007f, 0.13f),
            new VariantTier("Mythic", "#FF4081", 10f, 21f, 25f, 0.002f, 0.05f)
        };

        /// <summary>
        /// The highest tier whose MinWeight the weight reaches; 0 below the first. A weight past
        /// Mythic's range still counts as Mythic.
        /// </summary>
        public static int TierForWeight(float weight)
        {
            for (int i = Tiers.Length - 1; i >= 0; i--)
                if (weight >= Tiers[i].MinWeight) return i + 1;
            return 0;
        }

        /// <summary>
        /// The tier this item shows as: 0 for anything that is not a creature, for a pickup, and
        /// with variants off.
        /// </summary>
        public static int TierOf(Item item)
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnableVariants || !(item is Creature)) return 0;
                if (Pickups.PickupOf(item) != null) return 0;
                float weight;
                // The synced weight may be unreadable before the network object is ready.
                try { weight = item._syncedRandomWeight.Value; }
                catch { return 0; }
                return TierForWeight(weight);
            }
            catch (Exception e) { Log.Ex("Variants.TierOf", e); return 0; }
        }

        /// <summary>The game's own marking of a boss.</summary>
        public static bool IsBoss(Creature c)
        {
            return c != null && c.IsBoss;
        }

        /// <summary>
        /// Puts "Tier " before the name, coloured when UseColors is on. Like
        /// Mutations.DecorateName, it is given the raw name, never an already decorated one.
        /// </summary>
        public static string DecorateName(string baseName, Item item)
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnableVariants) return baseName;
                int tier = TierOf(item);
                // Logged up to NameLogCount, ordinary ones too, so the log shows both that the
                // lookup reaches the UI and what weight it read.
                if (item is Creature && _lookupsLogged < Cfg.NameLogCount)
                {
                    _lookupsLogged++;
                    float w = 0f;
                    try { w = item._syncedRandomWeight.Value; } catch { }
                    Log.Info("name #" + _lookupsLogged + "  " + item.name + "  weight "
                        + w.ToString("0.000") + "x  -> "
                        + (tier > 0 ? Tiers[tier - 1].Name : "ordinary"));
                }
                if (tier <= 0) return baseName;
                VariantTier t = Tiers[tier - 1];
                if (Cfg.UseColors && !string.IsNullOrEmpty(t.Color))
                    return "<color=" + t.Color + ">" + t.Name + "</color> " + baseName;
                return t.Name + " " + baseName;
            }
            catch (Exception e) { Log.Ex("Variants.DecorateName", e); return baseName; }
        }

        /// <summary>
        /// Scales a Worth value by the tier's WorthMulti.
        /// </summary>
        public static int AdjustWorth(int worth, Item item)
        {
            try
            {
                int tier = TierOf(item);
                if (tier <= 0) return worth;
                // In double, and capped before the cast, as in Mutations.AdjustWorth.
                double scaled = (double)worth * Tiers[tier - 1].WorthMulti;
                if (scaled > int.MaxValue) return Money.ClampWorth(int.MaxValue);
                return Money.ClampWorth((int)scaled);
            }
            catch (Exception e) { Log.Ex("Variants.AdjustWorth", e); return worth; }
        }

        public static void LoadOverrides(Dictionary<string, string> values)
        {
            for (int i = 0; i < Tiers.Length; i++)
            {
                string raw;
                float v;
                // 1-based like Mutation.<n>.Weight; a key not in the file leaves the value alone.
                if (values.TryGetValue("Variant." + (i + 1) + ".Chance", out raw)
                    && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    Tiers[i].ChanceAtLuck0 = Mathf.Clamp01(v);
                if (values.TryGetValue("Variant." + (i + 1) + ".MaxLuckChance", out raw)
                    && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    Tiers[i].ChanceAtMaxLuck = Mathf.Clamp01(v);
            }
        }

        /// <summary>
        /// Keeps every tier in the max-luck table, and scales the table so that with ordinary at
        /// OrdinaryChanceAtMaxLuck it adds up to 1.
        /// </summary>
        public static void NormaliseTargets()
        {
            try
            {
                float sum = 0f;
                for (int i = 0; i < Tiers.Length; i++)
                {
                    // A zeroed tier would drop out of the ladder above the knee for good.
                    if (Tiers[i].ChanceAtMaxLuck < 0.001f) Tiers[i].ChanceAtMaxLuck = 0.001f;
                    sum += Tiers[i].ChanceAtMaxLuck;
                }
                float scale = (1f - Cfg.OrdinaryChanceAtMaxLuck) / sum;
                for (int i = 0; i < Tiers.Length; i++) Tiers[i].ChanceAtMaxLuck *= scale;
            }
            catch (Exception e) { Log.Ex("Variants.NormaliseTargets", e); }
        }

        public static void WriteDefaults(StringBuilder sb)
        {
            sb.AppendLine("# Variant.<n>.Chance is tier n's chance at zero luck. Variant.<n>.MaxLuckChance");
            sb.AppendLine("# is its share of the odds at LuckCurveKnee; these are rescaled so that, with");
            sb.AppendLine("# OrdinaryChanceAtMaxLuck, they add up to 1, and none can drop to zero.");
            for (int i = 0; i < Tiers.Length; i++)
            {
                VariantTier t = Tiers[i];
                // A note after a value would be read as part of it, so it goes on its own line.
                sb.AppendLine("# " + (i + 1) + " " + t.Name + ": "
                    + t.MinWeight.ToString("0.##", CultureInfo.InvariantCulture) + "-"
                    + t.MaxWeight.ToString("0.##", CultureInfo.InvariantCulture) + "x weight, value x"
                    + t.WorthMulti.ToString("0.##", CultureInfo.InvariantCulture));
                sb.AppendLine("Variant." + (i + 1) + ".Chance=" + t.ChanceAtLuck0.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("Variant." + (i + 1) + ".MaxLuckChance=" + t.ChanceAtMaxLuck.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
