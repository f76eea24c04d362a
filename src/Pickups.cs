using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace HtfExpanded
{
    public sealed class Pickup
    {
        public string Name;
        // How often this one is picked relative to the others, once a catch is a pickup at all.
        public float Weight;
        // What it sells for, in place of the donor fish's worth.
        public int Worth;
        // The model file's name, without ".obj", in the models folder.
        public string Model;

        public Pickup(string name, float weight, int worth, string model)
        {
            Name = name; Weight = weight; Worth = worth; Model = model;
        }
    }

    /// <summary>
    /// Novelty catches that turn up on a line instead of a fish. A pickup is a fish underneath:
    /// whether a creature is one, and which, is a pure function of its synced weight, like
    /// Mutations.MutationOf, so every machine agrees without anything new on the wire.
    /// </summary>
    public static class Pickups
    {
        // Separate from the mutation salts, so being a pickup and being a mutation are
        // unrelated draws. The gate salt is chosen so that 1.0x and the tier midpoints the debug
        // menu sets are not pickups at any luck.
        private const uint SaltGate = 2392184446u;
        private const uint SaltPick = 3921845173u;

        // Order matters: OnCaught reads the Lucky Coin and the Mutation Catalyst by position,
        // and the Pickup.<n>.Weight keys are 1-based positions here.
        public static Pickup[] All = new Pickup[]
        {
            new Pickup("Lucky Coin", 10f, 500, "pickup_luckycoin"),
            new Pickup("Mutation Catalyst", 15f, 300, "pickup_catalyst"),
            new Pickup("Message in a Bottle", 25f, 25, "pickup_bottle"),
            new Pickup("Rusted Tin Can", 25f, 3, "pickup_tincan"),
            new Pickup("Tangled Seaweed", 25f, 1, "pickup_seaweed")
        };

        // Scales with luck the way the variant and mutation chances do, clamped to 0..1.
        public static float ChanceAt(int luck)
        {
            Cfg.EnsureLoaded();
            return Mathf.Clamp01(Cfg.PickupChanceBase * Luck.ChanceMultiplierAt(luck));
        }

        private static Pickup ResolveForWeight(float weight, float chance)
        {
            if (Mutations.RollPointFor(weight, SaltGate) >= chance) return null;
            float total = 0f;
            for (int i = 0; i < All.Length; i++) total += All[i].Weight;
            if (total <= 0f) return null;
            double pick = Mutations.RollPointFor(weight, SaltPick);
            double cumulative = 0;
            for (int i = 0; i < All.Length; i++)
            {
                cumulative += All[i].Weight / total;
                if (pick < cumulative) return All[i];
            }
            return null;
        }

        /// <summary>
        /// The pickup this creature is, or null for a real fish.
        /// </summary>
        public static Pickup PickupOf(Item item)
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnablePickups || !(item is Creature)) return null;
                float weight;
                try { weight = item._syncedRandomWeight.Value; }
                catch { return null; }
                return ResolveForWeight(weight, ChanceAt(Luck.EffectiveLevel));
            }
            catch (Exception e) { Log.Ex("Pickups.PickupOf", e); return null; }
        }

        /// <summary>
        /// Finds a synced weight that turns into `target` by random sampling, the way
        /// Mutations.TryFindDebugWeight does, but only below the first variant tier, so the donor
        /// fish keeps an ordinary size and tier wherever its weight alone is read.
        /// </summary>
        public static bool TryFindDebugWeight(Pickup target, out float weight, out string reason)
        {
            weight = 1f;
            reason = "";
            try
            {
                Cfg.EnsureLoaded();
                if (target != null && !Cfg.EnablePickups)
                {
                    reason = "pickups are off - turn EnablePickups on first";
                    return false;
                }
                float chance = ChanceAt(Luck.EffectiveLevel);
                if (target != null && chance <= 0f)
                {
                    reason = "pickup chance is 0 at the current luck/config - raise PickupChanceBase first";
                    return false;
                }

                const int maxTries = 200000;
                float top = Variants.Tiers.Length > 0 ? Variants.Tiers[0].MinWeight : 1f;
                var rng = new System.Random();
                for (int i = 0; i < maxTries; i++)
                {
                    float w = 0.05f + (float)rng.NextDouble() * (top - 0.05f);
                    if (ResolveForWeight(w, chance) == target) { weight = w; return true; }
                }
                reason = "no matching weight found in " + maxTries.ToString("N0")
                    + " tries - try raising PickupChanceBase or this pickup's weight";
                return false;
            }
            catch (Exception e)
            {
                Log.Ex("Pickups.TryFindDebugWeight", e);
                reason = "search failed - see the log";
                return false;
            }
        }

        /// <summary>A pickup's own name in place of the fish's; any other name unchanged.</summary>
        public static string DecorateName(string name, Item item)
        {
            try
            {
                Pickup p = PickupOf(item);
                return p == null ? name : p.Name;
            }
            catch (Exception e) { Log.Ex("Pickups.DecorateName", e); return name; }
        }

        /// <summary>A pickup's own worth in place of the fish's; any other worth unchanged.</summary>
        public static int AdjustWorth(int worth, Item item)
        {
            try
            {
                Pickup p = PickupOf(item);
                return p == null ? worth : p.Worth;
            }
            catch (Exception e) { Log.Ex("Pickups.AdjustWorth", e); return worth; }
        }

        /// <summary>
        /// Host-only: the pickup's effect when it is caught. The Catalyst queues a forced
        /// mutation, which Mutations.OnCaught spends on the next catch that is not a pickup.
        /// </summary>
        public static void OnCaught(Item item, Player catcher)
        {
            try
            {
                if (!Net.IsServer) return;
                Pickup p = PickupOf(item);
                if (p == null) return;

                if (p == All[0])
                {
                    int before = Luck.Level;
                    Luck.Level += 1;
                    // Saved and broadcast only when the level actually moved, as for a mutation's
                    // luck grant.
                    if (Luck.Level != before) { Luck.SaveForCurrentSave(); Net.BroadcastState(); }
                    Log.Info("pickup effect: caught a " + p.Name + ", +1 luck, now " + Luck.Level);
                }
                else if (p == All[1])
                {
                    Mutations.ForceNextMutation = true;
                    Log.Info("pickup effect: caught a " + p.Name + ", the next catch will mutate");
                }
                else Log.Info("pickup: caught a " + p.Name);
            }
            catch (Exception e) { Log.Ex("Pickups.OnCaught", e); }
        }

        /// <summary>
        /// On every machine: dresses a pickup creature in its own model when the file is there.
        /// Without it the donor fish's look stays.
        /// </summary>
        public static void ApplyModel(Item item)
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnablePickupModels || item == null) return;
                Pickup p = PickupOf(item);
                if (p == null) return;
                StandModel.ApplyRaw(item.gameObject, p.Model, null);
            }
            catch (Exception e) { Log.Ex("Pickups.ApplyModel", e); }
        }

        public static void LoadOverrides(Dictionary<string, string> values)
        {
            for (int i = 0; i < All.Length; i++)
            {
                string raw;
                float weight;
                if (!values.TryGetValue("Pickup." + (i + 1) + ".Weight", out raw)) continue;
                if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out weight))
                    All[i].Weight = Mathf.Max(0f, weight);
            }
        }

        public static void WriteDefaults(StringBuilder sb)
        {
            sb.AppendLine("# Pickup.<n>.Weight tunes how often each pickup is picked relative to the");
            sb.AppendLine("# others, once a catch is a pickup at all. 0 takes it out. In order:");
            for (int i = 0; i < All.Length; i++)
                sb.AppendLine("#   " + (i + 1) + " " + All[i].Name + ", worth $" + All[i].Worth
                    + ", model " + All[i].Model + ".obj");
            for (int i = 0; i < All.Length; i++)
                sb.AppendLine("Pickup." + (i + 1) + ".Weight="
                    + All[i].Weight.ToString("0.###", CultureInfo.InvariantCulture));
        }
    }
}
