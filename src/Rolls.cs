using System;
using System.Text;
using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// The variant odds at each luck level, and the roll a creature makes once, on the server,
    /// when it spawns. The tier it lands on is stored only as its synced weight.
    /// </summary>
    public static class Rolls
    {
        private static readonly System.Random _rng = new System.Random();
        private static int _spawnsLogged;

        /// <summary>
        /// One chance per tier, in Tiers order. Ordinary is whatever is left over.
        /// </summary>
        public static float[] TierChances(int luckLevel)
        {
            Cfg.EnsureLoaded();
            VariantTier[] tiers = Variants.Tiers;
            float[] ch = new float[tiers.Length];
            int knee = Mathf.Max(1, Cfg.LuckCurveKnee);
            // A knee at or above LuckMaxLevel leaves only the straight slide.
            if (luckLevel <= knee || Cfg.LuckMaxLevel <= knee)
            {
                // At the knee this is the max-luck table, with ordinary at OrdinaryChanceAtMaxLuck.
                float t = Mathf.Clamp01(luckLevel / (float)knee);
                for (int i = 0; i < tiers.Length; i++)
                    ch[i] = Mathf.Lerp(tiers[i].ChanceAtLuck0, tiers[i].ChanceAtMaxLuck, t);
            }
            else
            {
                // g runs from 1 at the knee to TopGrowth() at LuckMaxLevel; tier n's weight is
                // multiplied by g^n and ordinary's (rank 0) stays, then the table is renormalised.
                double s = Math.Min(1.0, (luckLevel - knee) / (double)(Cfg.LuckMaxLevel - knee));
                double[] w = Ladder(Math.Pow(TopGrowth(), s));
                double total = Cfg.OrdinaryChanceAtMaxLuck;
                for (int i = 0; i < w.Length; i++) total += w[i];
                for (int i = 0; i < w.Length; i++) ch[i] = (float)(w[i] / total);
            }

            float sum = 0f;
            for (int i = 0; i < ch.Length; i++) { ch[i] *= Cfg.VariantChanceMulti; sum += ch[i]; }
            // A large VariantChanceMulti could push the variants past certainty; they are then
            // scaled back so ordinary bottoms out at zero.
            if (sum > 1f) for (int i = 0; i < ch.Length; i++) ch[i] /= sum;
            return ch;
        }

        /// <summary>The chance a roll at this level lands on any variant at all.</summary>
        public static float TotalVariantChance(int luckLevel)
        {
            float[] ch = TierChances(luckLevel);
            float sum = 0f;
            for (int i = 0; i < ch.Length; i++) sum += ch[i];
            return sum;
        }

        // The max-luck table with tier n's entry multiplied by g^n.
        private static double[] Ladder(double g)
        {
            VariantTier[] tiers = Variants.Tiers;
            double[] w = new double[tiers.Length];
            for (int i = 0; i < tiers.Length; i++) w[i] = tiers[i].ChanceAtMaxLuck * Math.Pow(g, i + 1);
            return w;
        }

        /// <summary>
        /// The g at which the rarest tier's share of the laddered table is LuckTopShare. The share
        /// only grows with g, so ln g is bisected.
        /// </summary>
        private static double TopGrowth()
        {
            double lo = -30.0, hi = 30.0;
            for (int k = 0; k < 60; k++)
            {
                double mid = (lo + hi) * 0.5;
                double[] w = Ladder(Math.Exp(mid));
                if (w.Length == 0) return 1.0;
                double total = Cfg.OrdinaryChanceAtMaxLuck;
                for (int i = 0; i < w.Length; i++) total += w[i];
                if (w[w.Length - 1] / total < Cfg.LuckTopShare) lo = mid; else hi = mid;
            }
            return Math.Exp((lo + hi) * 0.5);
        }

        // Tier for a point in [0, 1): the tiers take the first slices in order, ordinary the rest.
        private static int Pick(float[] chances, double point)
        {
            double cumulative = 0;
            for (int i = 0; i < chances.Length; i++)
            {
                cumulative += chances[i];
                if (point < cumulative) return i + 1;
            }
            return 0;
        }

        /// <summary>
        /// Server-side: rolls a tier for a creature that has just spawned and writes the weight
        /// into its synced weight. Called after the game's own weight roll.
        /// </summary>
        public static void RollAtSpawn(Creature c)
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnableVariants || c == null) return;
                float before = c._syncedRandomWeight.Value;

                string skip = null;
                // A creature that arrives dead is a catch rebuilt from a record (a withdraw, a
                // debug spawn) and keeps its stored weight; dynamite's own kills still roll.
                if (c.IsDead && !c.FromDynamite) skip = "a stored catch";
                else if (c is Bird && !Cfg.VariantsFromBirds) skip = "a bird";
                else if (Variants.IsBoss(c) && !Cfg.VariantsFromBosses) skip = "a boss";
                else if (c.FromDynamite && !Cfg.VariantsFromDynamite) skip = "from dynamite";
                else if (c.FixedWeight && !Cfg.VariantsForFixedWeightCreatures) skip = "a fixed-weight species";
                if (skip != null)
                {
                    LogSpawn(c.name + " is " + skip + ", weight kept at " + before.ToString("0.000") + "x");
                    return;
                }

                int luck = Luck.EffectiveLevel;
                int tier = Pick(TierChances(luck), _rng.NextDouble());
                float weight;
                if (tier > 0)
                {
                    VariantTier t = Variants.Tiers[tier - 1];
                    weight = Mathf.Lerp(t.MinWeight, t.MaxWeight, (float)_rng.NextDouble());
                }
                else
                {
                    // Ordinary keeps the game's weight, nudged per luck level, but stops short of
                    // the first tier so it stays ordinary.
                    weight = before * (1f + Cfg.LuckBaseWeightBonus * luck);
                    if (Variants.Tiers.Length > 0) weight = Mathf.Min(weight, Variants.Tiers[0].MinWeight - 0.001f);
                }
                // A species the game pins to a weight is only ever raised, never lowered.
                if (c.FixedWeight && weight < before) weight = before;

                c._syncedRandomWeight.Value = weight;
                LogSpawn(c.name + " rolled " + (tier > 0 ? Variants.Tiers[tier - 1].Name : "ordinary")
                    + " at luck " + luck + ": weight " + before.ToString("0.000") + "x -> " + weight.ToString("0.000") + "x");
            }
            catch (Exception e) { Log.Ex("Rolls.RollAtSpawn", e); }
        }

        private static void LogSpawn(string line)
        {
            if (_spawnsLogged >= Cfg.SpawnLogCount) return;
            _spawnsLogged++;
            Log.Info("spawn #" + _spawnsLogged + "  " + line);
        }

        /// <summary>
        /// Rolls `rolls` times at the effective luck and lists each tier's share beside the share
        /// TierChances expects, for the debug menu.
        /// </summary>
        public static string SelfTest(int rolls)
        {
            try
            {
                int luck = Luck.EffectiveLevel;
                float[] ch = TierChances(luck);
                int[] hits = new int[ch.Length + 1];
                var rng = new System.Random();
                for (int i = 0; i < rolls; i++) hits[Pick(ch, rng.NextDouble())]++;

                float ordinary = 1f;
                for (int i = 0; i < ch.Length; i++) ordinary -= ch[i];
                var sb = new StringBuilder();
                sb.Append(rolls.ToString("N0") + " rolls at luck " + luck + "  (share / expected)");
                for (int t = 0; t <= ch.Length; t++)
                {
                    float expected = t == 0 ? Mathf.Max(0f, ordinary) : ch[t - 1];
                    sb.Append("\n" + (t == 0 ? "ordinary" : Variants.Tiers[t - 1].Name) + ":  "
                        + (100.0 * hits[t] / Math.Max(1, rolls)).ToString("0.00") + " %  /  "
                        + (expected * 100f).ToString("0.00") + " %");
                }
                return sb.ToString();
            }
            catch (Exception e) { Log.Ex("Rolls.SelfTest", e); return "self test failed - see the log"; }
        }
    }
}
