using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// Per-catch variation, layered on top of the raw size fishing already generates.
    ///
    /// Whether a creature mutates, and which mutation it gets, is a pure function of the fish's
    /// own synced weight, so every machine reading that weight comes to the same answer without
    /// any save state or extra netcode. The one exception is a mutation forced by the Mutation
    /// Catalyst, which is remembered per item on the machine that forced it.
    /// </summary>
    public static class Mutations
    {
        // Two independent draws from the same weight value: one for whether a mutation happens
        // at all, and one for which one, if so. Keeping them on separate salts means luck
        // changing the chance never also reshuffles which mutation that chance lands on.
        private const uint SaltGate = 2772376476u;
        private const uint SaltPick = 3266489909u;

        private static int _lookupsLogged;
        private static readonly Dictionary<Item, Mutation> _forced = new Dictionary<Item, Mutation>();

        // One-shot "instamute" from the Mutation Catalyst pickup: the very next qualifying
        // catch is forced to mutate instead of rolling the usual dice. Checked and cleared by
        // OnCaught the first time it fires. Only meaningful on the host - OnCaught returns early
        // on anything that isn't.
        public static bool ForceNextMutation;

        public static Mutation[] All = new Mutation[]
        {
            new Mutation("Ironscale", 1f, 1f, 1.4f, false, false, 1.15f, false, 0, 0, 0, 22f, "#B7C4CE"),
            new Mutation("Gorged", 1.3f, 1.6f, 1f, false, false, 1.1f, false, 0, 0, 0, 22f, "#E3C08B"),
            new Mutation("Venomous", 1f, 1f, 1f, true, false, 1.3f, false, 0, 0, 0, 14f, "#7BC96F"),
            new Mutation("Smoldering", 1f, 1f, 1f, false, true, 1.4f, false, 0, 0, 0, 14f, "#E8491A"),
            new Mutation("Gilded", 1f, 1f, 1f, false, false, 1.8f, false, 0, 0, 0, 8f, "#B8860B"),
            new Mutation("Fortuned", 1f, 1f, 1f, false, false, 1.2f, false, 0, 1, 0, 6f, "#9BE3E3"),
            new Mutation("Ancient", 1f, 1f, 1f, false, false, 2.2f, false, 0, 0, 0, 5f, "#8C6B3F"),
            new Mutation("Radiant", 1.15f, 1.15f, 1.15f, false, false, 2.6f, false, 0, 0, 0, 3f, "#FF6BD6"),
            new Mutation("Feral", 1f, 1f, 1f, false, false, 1.5f, true, 8, 0, 1, 10f, "#B33A3A"),
            new Mutation("Warbound", 1f, 1f, 1f, false, false, 2f, true, 20, 0, 10, 4f, "#5A1E1E")
        };

        // The raw gate/pick draws, factored out so TryFindDebugWeight can search a weight that
        // hits a chosen mutation. Not for normal gameplay reads - MutationOf still reads the
        // item's own weight.
        public static double RollPointFor(float weight, uint salt)
        {
            // The float's raw bit pattern is hashed, so two weights that print the same but differ
            // in the last bit can roll differently.
            byte[] bytes = BitConverter.GetBytes(weight);
            uint bits = BitConverter.ToUInt32(bytes, 0);
            // XOR with the salt before mixing, so the gate and pick draws for one weight are
            // unrelated values.
            uint mixed = MixBits(bits ^ salt);
            // The low 24 bits divided by 2^24 give a value in [0, 1) with even steps; 0xFFFFFF
            // maps to 16777215/16777216, so a chance of 1 always passes the gate.
            return (mixed & 0xFFFFFFu) / 16777216.0;
        }

        // PCG-style finalizer: good avalanche on the low bits of the float's bit pattern.
        private static uint MixBits(uint x)
        {
            // Each xor-shift folds high bits into low ones and each odd multiply spreads low bits
            // upward; the masked low 24 bits read by RollPointFor depend on every input bit.
            x ^= x >> 16;
            x *= 0x7FEB352Du;
            x ^= x >> 15;
            x *= 0x846CA68Bu;
            x ^= x >> 16;
            return x;
        }

        // Chance scales with luck like every other luck payout here, and is clamped to 0..1.
        public static float ChanceAt(int luck)
        {
            Cfg.EnsureLoaded();
            float mult = Luck.ChanceMultiplierAt(luck);
            // With a base of 0.05 and a multiplier of 3 the chance is 0.15; a product above 1 is
            // held at 1, so every weight mutates.
            return Mathf.Clamp01(Cfg.MutationChanceBase * mult);
        }

        // Same test the resolver applies to the wheel itself, factored out so the
        // weighted-pick step agrees with it - a mutation whose tier the player hasn't reached must
        // never be possible to pick, and never dilute the chance across everything else.
        private static bool Eligible(Mutation m) =>
            m.MinAscensionTier <= 0 || Ascension.Level >= m.MinAscensionTier;

        // One weighted pick across every eligible mutation, no chance gate, no weight determinism.
        // Only reached through Mutations.ForceNextMutation, consumed in OnCaught.
        private static Mutation ForcePick(Item item)
        {
            // Unseeded on purpose: a forced pick is not tied to the weight, so other machines
            // cannot recompute it, and only the entry stored in _forced records it here.
            var rng = new System.Random();
            float total = 0f;
            for (int i = 0; i < All.Length; i++)
                if (Eligible(All[i])) total += All[i].Weight;
            // Every eligible weight can be zeroed through LoadOverrides; then there is nothing to
            // pick and the Catalyst charge is spent with no mutation.
            if (total <= 0f) return null;

            // NextDouble is below 1, so point is below total and the loop normally returns; the
            // final null only covers float rounding in the running sum.
            float point = (float)rng.NextDouble() * total;
            float cumulative = 0f;
            for (int i = 0; i < All.Length; i++)
            {
                if (!Eligible(All[i])) continue;
                cumulative += All[i].Weight;
                if (point < cumulative)
                {
                    // Stored before returning so MutationOf keeps answering with this mutation for
                    // this item on this machine.
                    _forced[item] = All[i];
                    return All[i];
                }
            }
            return null;
        }

        // Deterministic resolution: the same weight and chance always produce the same answer,
        // anywhere that calls it with the same inputs.
        private static Mutation ResolveForWeight(float weight, float chance)
        {
            double gate = RollPointFor(weight, SaltGate);
            // Luck only moves this threshold; the pick below uses its own salt, so a fish that
            // mutates at two luck levels gets the same mutation at both.
            if (gate >= chance) return null;

            double pick = RollPointFor(weight, SaltPick);

            // Weights only apply to mutations the player has unlocked - those above the
            // player's current ascension tier are left out of the wheel.
            float totalWeight = 0f;
            for (int i = 0; i < All.Length; i++)
                if (Eligible(All[i])) totalWeight += All[i].Weight;
            if (totalWeight <= 0f) return null;

            double cumulative = 0;
            for (int i = 0; i < All.Length; i++)
            {
                if (!Eligible(All[i])) continue;
                // Weights are normalised against the eligible total, so with Ironscale 22 out of
                // an eligible total of 100, pick values below 0.22 give Ironscale.
                cumulative += All[i].Weight / totalWeight;
                // The order of All decides which slice each pick value falls in, so reordering
                // entries reassigns mutations on existing fish.
                if (pick < cumulative) return All[i];
            }
            return null;
        }

        /// <summary>
        /// The mutation this instance rolled, or null for an ordinary fish.
        /// </summary>
        public static Mutation MutationOf(Item item)
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnableMutations) return null;
                if (!(item is Creature)) return null;
                // Pickup items are creatures too but must never carry a mutation.
                if (Pickups.PickupOf(item) != null) return null;

                Mutation forced;
                // A forced mutation overrides the weight roll and does not depend on luck or
                // ascension changing later.
                if (_forced.TryGetValue(item, out forced)) return forced;

                float weight;
                // The synced weight may be unreadable before the network object is ready; such an
                // item counts as unmutated.
                try { weight = item._syncedRandomWeight.Value; }
                catch { return null; }

                // Luck and Ascension.Level are read at call time, so a luck or tier change can
                // change the answer for a fish already caught.
                int luck = Luck.EffectiveLevel;
                Mutation mut = ResolveForWeight(weight, ChanceAt(luck));

                // Logging is capped at NameLogCount because this runs for every name, worth, HP
                // and skin lookup.
                if (mut != null && _lookupsLogged < Cfg.NameLogCount)
                {
                    _lookupsLogged++;
                    Log.Info("mutation #" + _lookupsLogged + "  " + item.name + "  weight "
                        + weight.ToString("0.000") + "x  -> " + mut.Name);
                }
                return mut;
            }
            catch (Exception e) { Log.Ex("Mutations.MutationOf", e); return null; }
        }

        /// <summary>
        /// Finds a synced weight that ResolveForWeight actually turns into `target`, by randomly
        /// sampling weights in 0.05..100 rather than trying to invert the hash. Gives up after
        /// 200k tries and reports it as not found rather than hanging.
        /// </summary>
        public static bool TryFindDebugWeight(Mutation target, out float weight, out string reason)
        {
            weight = 1f;
            reason = "";
            try
            {
                // An ineligible target can never come out of ResolveForWeight, so the search would
                // only burn its full budget.
                if (target != null && !Eligible(target))
                {
                    reason = target.Name + " needs Ascension tier " + target.MinAscensionTier
                        + " (currently " + Ascension.Level + ")";
                    return false;
                }

                float chance = ChanceAt(Luck.EffectiveLevel);
                // At chance 0 every weight resolves to null, so only a null target can succeed.
                if (target != null && chance <= 0f)
                {
                    reason = "mutation chance is 0 at the current luck/config - raise MutationChanceBase first";
                    return false;
                }

                const int maxTries = 200000;
                var rng = new System.Random();
                for (int i = 0; i < maxTries; i++)
                {
                    // Weights run from 0.05 to 100; each try is independent, so repeat calls can
                    // return different weights.
                    float w = 0.05f + (float)rng.NextDouble() * 99.95f;
                    Mutation got = ResolveForWeight(w, chance);
                    // Mutation instances are shared from All, so reference equality is the match;
                    // a null target matches any weight that misses the gate or lands on nothing.
                    if (got == target) { weight = w; return true; }
                }

                reason = target == null
                    ? "could not find a weight that misses every mutation at this chance - try lowering MutationChanceBase"
                    : "no matching weight found in " + maxTries.ToString("N0")
                      + " tries - try raising Mutation chance in the config";
                return false;
            }
            catch (Exception e)
            {
                Log.Ex("Mutations.TryFindDebugWeight", e);
                reason = "search failed - see the log";
                return false;
            }
        }

        /// <summary>
        /// Prefixes the mutation's name onto the fish's display name. Not idempotent: calling it
        /// twice on an already-prefixed name would double it, so callers always pass the raw
        /// displayName, never an already-decorated one.
        /// </summary>
        public static string DecorateName(string baseName, Item item)
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnableMutations) return baseName;
                Mutation mut = MutationOf(item);
                if (mut == null) return baseName;
                // The rich-text tag is only added when a colour string exists; otherwise the name
                // is prefixed plainly.
                if (Cfg.UseColors && !string.IsNullOrEmpty(mut.Color))
                    return "<color=" + mut.Color + ">" + mut.Name + "</color> " + baseName;
                return mut.Name + " " + baseName;
            }
            catch (Exception e) { Log.Ex("Mutations.DecorateName", e); return baseName; }
        }

        /// <summary>
        /// Scales a Worth value by the mutation's WorthMulti.
        /// </summary>
        public static int AdjustWorth(int worth, Item item)
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnableMutations) return worth;
                Mutation mut = MutationOf(item);
                if (mut == null || mut.WorthMulti == 1f) return worth;
                // Work in double so a large worth times the multiplier does not overflow int
                // before the range check.
                double scaled = (double)worth * mut.WorthMulti;
                // Casting a double above int.MaxValue to int is unspecified in C#, so the cap is
                // taken first.
                if (scaled > int.MaxValue) return Money.ClampWorth(int.MaxValue);
                return Money.ClampWorth((int)scaled);
            }
            catch (Exception e) { Log.Ex("Mutations.AdjustWorth", e); return worth; }
        }

        /// <summary>
        /// Scales a creature's max HP by the mutation's HpMulti. Null-guards the creature
        /// and preserves the base HP if the mutation has no multiplier.
        /// </summary>
        public static int ScaleMaxHp(int baseHp, Creature c)
        {
            try
            {
                // Zero or negative HP is returned as given, never scaled.
                if (!Cfg.EnableMutations || c == null || baseHp <= 0) return baseHp;
                Item item = c;
                Mutation mut = MutationOf(item);
                if (mut == null || mut.HpMulti == 1f) return baseHp;
                // The multiplier goes through decimal, which keeps 1.4 as 1.4 and not the float's
                // 1.3999999. With base 100 and Ironscale's 1.4 this gives 140; the cast truncates,
                // so 15 times 1.15 gives 17.
                double scaled = (double)(baseHp * (decimal)mut.HpMulti);
                return scaled >= int.MaxValue ? int.MaxValue : (int)scaled;
            }
            catch (Exception e) { Log.Ex("Mutations.ScaleMaxHp", e); return baseHp; }
        }

        /// <summary>
        /// Host-only: applies the mutation's on-eat effects through HTF's own status-effect
        /// methods.
        /// </summary>
        public static void OnEaten(Creature c, Player eater)
        {
            try
            {
                if (!Net.IsServer) return;
                Cfg.EnsureLoaded();
                if (!Cfg.EnableMutations) return;
                if (c == null || eater == null) return;
                Mutation mut = MutationOf(c);
                if (mut == null) return;

                if (mut.PoisonOnEat)
                {
                    eater.Vitals.ApplyNewPoison();
                    Log.Info("mutation: eating a " + mut.Name + " " + c.name + " poisoned " + eater.name);
                }
                if (mut.FireOnEat)
                {
                    eater.Vitals.ApplyNewFire();
                    Log.Info("mutation: eating a " + mut.Name + " " + c.name + " set fire to " + eater.name);
                }
            }
            catch (Exception e) { Log.Ex("Mutations.OnEaten", e); }
        }

        /// <summary>
        /// Host-only: grants the mutation's on-catch luck and applies a hostile mutation's
        /// damage to the catcher.
        /// </summary>
        public static void OnCaught(Item newItem, Player catcher)
        {
            try
            {
                if (!Net.IsServer) return;
                Cfg.EnsureLoaded();
                if (!Cfg.EnableMutations) return;
                // A fish that rolled on its own takes priority; the Catalyst only fills in when
                // the roll missed.
                Mutation mut = MutationOf(newItem);

                // Mutation Catalyst (pickup): if this catch didn't roll a mutation on its own but
                // one is queued, assign one outright instead. Cleared the moment it's spent, here,
                // so a queued forced mutation never also stacks on a fish that already mutated. A
                // pickup cannot carry one, so the charge waits for the next real fish.
                if (mut == null && ForceNextMutation && Pickups.PickupOf(newItem) == null)
                {
                    // Cleared before ForcePick, so a null pick or an exception still spends the
                    // charge.
                    ForceNextMutation = false;
                    mut = ForcePick(newItem);
                    if (mut != null)
                        Log.Info("pickup effect: the Mutation Catalyst forced a " + mut.Name + " on this catch");
                }

                if (mut == null) return;

                if (mut.LuckGrantOnCatch > 0)
                {
                    int before = Luck.Level;
                    Luck.Level += mut.LuckGrantOnCatch;
                    // Save and broadcast only when the level actually moved.
                    if (Luck.Level != before) { Luck.SaveForCurrentSave(); Net.BroadcastState(); }
                    Log.Info("mutation: caught a " + mut.Name + " fish, +" + mut.LuckGrantOnCatch
                        + " luck, now " + Luck.Level);
                }

                if (mut.IsHostile && mut.HostileDamage > 0 && catcher != null)
                {
                    try
                    {
                        // This inner catch keeps a damage failure from hiding the luck grant
                        // already applied above.
                        catcher.Vitals.TakeDamage(mut.HostileDamage, catcher.transform.position, Vector3.zero, false);
                        Log.Info("mutation: a " + mut.Name + " fish bit back for " + mut.HostileDamage + " damage on catch");
                    }
                    catch (Exception e) { Log.Ex("Mutations.OnCaught.Hostile", e); }
                }
            }
            catch (Exception e) { Log.Ex("Mutations.OnCaught", e); }
        }

        public static void LoadOverrides(Dictionary<string, string> values)
        {
            for (int i = 0; i < All.Length; i++)
            {
                string raw;
                float weight;
                // Keys are 1-based positions in All, so reordering All moves which mutation each
                // saved key tunes.
                if (!values.TryGetValue("Mutation." + (i + 1) + ".Weight", out raw)) continue;
                // WriteDefaults puts a note after the value, so the number ends at '#'.
                if (float.TryParse(raw.Split('#')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out weight))
                    All[i].Weight = Mathf.Max(0f, weight);
            }
        }

        public static void WriteDefaults(StringBuilder sb)
        {
            sb.AppendLine("# Mutation.<n>.Weight tunes how often each trait is picked relative to");
            sb.AppendLine("# the others, once a fish has already rolled a mutation at all. It does");
            sb.AppendLine("# not change whether a mutation happens at all - only which one, when it");
            sb.AppendLine("# does. Feral and Warbound only enter the pool once Ascension reaches");
            sb.AppendLine("# their tier, however high their weight is set.");
            for (int i = 0; i < All.Length; i++)
            {
                string note = All[i].MinAscensionTier > 0
                    ? "  # needs ascension tier " + All[i].MinAscensionTier
                    : "  # " + All[i].Name;
                // InvariantCulture keeps the decimal point a dot, matching the parse in
                // LoadOverrides.
                sb.AppendLine("Mutation." + (i + 1) + ".Weight="
                    + All[i].Weight.ToString("0.###", CultureInfo.InvariantCulture) + note);
            }
        }
    }
}
