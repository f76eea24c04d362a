/*
 * Tests the plug-in's weight-driven rules: which mutation or pickup a creature's synced random
 * weight yields, the variant tier chances across luck levels, target normalisation, and how extra
 * hooks count fish on a bait. Every test starts from TestEnv.Fresh, which restores config statics,
 * tier, mutation and pickup weights, luck and ascension, so a test may change any of them freely.
 * Tests run one at a time because TestEnv turns off xUnit's parallelisation for the assembly. The
 * helpers ask the plug-in for a weight that gives a wanted mutation, failing with the plug-in's
 * reason when none exists.
 */
using System;
using System.Reflection;
using HtfExpanded;
using UnityEngine;
using Xunit;

namespace HtfExpanded.Tests
{
    /// <summary>The variant curve, mutations, pickups and extra hooks.</summary>
    public class RulesFish
    {
        /// <summary>
        /// xUnit builds a new instance for each Fact, so this reset runs before every test.
        /// </summary>
        public RulesFish() { TestEnv.Fresh(); }

        /// <summary>
        /// Returns null when no mutation has that name; passing null to Find then asks for a weight
        /// that mutates into nothing.
        /// </summary>
        static Mutation Named(string name) { return Array.Find(Mutations.All, m => m.Name == name); }

        static float Find(Mutation m)
        {
            float w; string why;
            // The plug-in's own explanation becomes the failure message, which the ascension test
            // also reads directly.
            Assert.True(Mutations.TryFindDebugWeight(m, out w, out why), why);
            return w;
        }

        [Fact]
        public void MutationIsAPureFunctionOfWeightAndLuckOnlyMovesTheGate()
        {
            Cfg.EnablePickups = false;
            Mutation gilded = Named("Gilded");
            // Three searches for the same mutation; each weight is checked again once luck rises.
            float[] ws = { Find(gilded), Find(gilded), Find(gilded) };
            float w = ws[0];
            Assert.Same(gilded, Mutations.MutationOf(TestEnv.Fish(w)));
            Assert.Same(gilded, Mutations.MutationOf(TestEnv.Fish(w)));   // any other fish of that weight too
            // The roll point depends only on weight and seed: the same pair repeats, and another
            // seed moves it, always within [0, 1).
            Assert.Equal(Mutations.RollPointFor(w, 7u), Mutations.RollPointFor(w, 7u));
            Assert.NotEqual(Mutations.RollPointFor(w, 7u), Mutations.RollPointFor(w, 8u));
            Assert.InRange(Mutations.RollPointFor(w, 7u), 0.0, 0.99999999);

            Creature probe = TestEnv.Fish(1f);                // the chance is the share of weights that mutate
            int hits = 0;
            // Sweeps weights 0.5 to 4.499 in steps of 0.001; 150 to 250 hits out of 4000 means
            // roughly 3.75% to 6.25% of weights mutate.
            for (int i = 0; i < 4000; i++) { probe._syncedRandomWeight.Value = 0.5f + i * 0.001f; if (Mutations.MutationOf(probe) != null) hits++; }
            Assert.InRange(hits, 150, 250);
            // More luck only widens the gate, so every weight that gave Gilded must still give
            // Gilded.
            Luck.Level = 50;                                  // a higher chance keeps the same pick
            foreach (float x in ws) Assert.Same(gilded, Mutations.MutationOf(TestEnv.Fish(x)));
            Luck.Level = 0;
            Assert.Null(Mutations.MutationOf(TestEnv.Fish(Find(null))));

            // Only Creature components can mutate, even at a weight that would mutate a fish.
            Item notACreature = TestEnv.Make<Item>();
            notACreature._syncedRandomWeight.Value = w;
            Assert.Null(Mutations.MutationOf(notACreature));
            // A zero base chance closes the gate; with the base at 1, the EnableMutations switch
            // still turns everything off.
            Cfg.MutationChanceBase = 0f;
            Assert.Null(Mutations.MutationOf(TestEnv.Fish(w)));
            Cfg.MutationChanceBase = 1f; Cfg.EnableMutations = false;
            Assert.Null(Mutations.MutationOf(TestEnv.Fish(w)));
        }

        [Fact]
        public void FeralAndWarboundNeedTheirAscensionTier()
        {
            // Pickups are off so they cannot claim a weight, the chance is certain, and ascension
            // adds no luck, so only the tier lock changes results.
            Cfg.EnablePickups = false; Cfg.MutationChanceBase = 1f; Cfg.AscensionLuckBonus = 0;
            Mutation feral = Named("Feral"), warbound = Named("Warbound");
            float w; string why;
            Assert.False(Mutations.TryFindDebugWeight(feral, out w, out why));
            Assert.Contains("needs Ascension tier 1", why);

            Ascension.Level = 1;
            float wf = Find(feral);
            Assert.Same(feral, Mutations.MutationOf(TestEnv.Fish(wf)));
            Assert.False(Mutations.TryFindDebugWeight(warbound, out w, out why));
            // Feral's weight still mutates at tier 0 but lands on an unlocked mutation, so locked
            // mutations leave the candidate set rather than turning into no mutation.
            Ascension.Level = 0;                              // out of the wheel, not just unpicked
            Mutation other = Mutations.MutationOf(TestEnv.Fish(wf));
            Assert.NotNull(other);
            Assert.True(other.MinAscensionTier <= 0);
            Ascension.Level = 10;
            Assert.Same(warbound, Mutations.MutationOf(TestEnv.Fish(Find(warbound))));
        }

        [Fact]
        public void VariantCurveBelowAtAndAboveTheKnee()
        {
            // Per-tier chances at luck 0 and at the knee, which sits at 50 with maximum luck 125;
            // the knee row sums to 0.95.
            float[] zero = { 0.10f, 0.05f, 0.02f, 0.007f, 0.002f }, knee = { 0.30f, 0.27f, 0.20f, 0.13f, 0.05f };
            float[] ch = Rolls.TierChances(0);
            for (int i = 0; i < 5; i++) Assert.Equal(zero[i], ch[i], 5);
            ch = Rolls.TierChances(25);
            // Below the knee the chances slide linearly, so at luck 25 tier 0 is (0.10 + 0.30) / 2
            // = 0.20.
            for (int i = 0; i < 5; i++) Assert.Equal((zero[i] + knee[i]) / 2f, ch[i], 5);
            ch = Rolls.TierChances(50);
            for (int i = 0; i < 5; i++) Assert.Equal(knee[i], ch[i], 5);
            Assert.Equal(0.95f, Rolls.TotalVariantChance(50), 5);

            // Above the knee the odds climb the ladder until the rarest tier holds LuckTopShare.
            float mid = Rolls.TierChances(80)[4], top = Rolls.TierChances(125)[4];
            Assert.Equal(0.8930f, mid, 3);                    // g = 2599^0.4 on tier n's g^n
            Assert.Equal(0.9876f, Rolls.TotalVariantChance(55), 4);   // ordinary keeps g^0
            Assert.Equal(0.999f, top, 4);
            // Past the knee weight moves to rarer tiers, so the commonest tier drops below its
            // knee value.
            Assert.True(Rolls.TierChances(80)[0] < knee[0]);
            // Luck beyond the maximum is clamped, so 200 behaves like 125.
            Assert.Equal(top, Rolls.TierChances(200)[4]);
            Assert.True(Rolls.TotalVariantChance(125) > Rolls.TotalVariantChance(80));

            Cfg.LuckMaxLevel = 50;                            // a knee at the top leaves only the straight slide
            ch = Rolls.TierChances(60);
            for (int i = 0; i < 5; i++) Assert.Equal(knee[i], ch[i], 5);
            Cfg.LuckMaxLevel = 125;

            // The multiplier scales each chance: tier 0 at luck 0 goes from 0.10 to 0.20. At the
            // knee the doubled sum is 1.9, so every tier is divided by 1.9, giving tier 0 0.60 /
            // 1.9 = 0.30 / 0.95.
            Cfg.VariantChanceMulti = 2f;
            Assert.Equal(0.2f, Rolls.TierChances(0)[0], 5);
            ch = Rolls.TierChances(50);                       // 1.9 in all, scaled back to certainty
            Assert.Equal(1f, Rolls.TotalVariantChance(50), 5);
            Assert.Equal(0.30f / 0.95f, ch[0], 4);
        }

        [Fact]
        public void NormaliseTargetsKeepsEveryTierAndFillsTheTable()
        {
            float[] set = { 0.6f, 0f, 0.2f, 0.2f, 0.2f };
            // A zero target must not remove tier 1 from the table.
            for (int i = 0; i < 5; i++) Variants.Tiers[i].ChanceAtMaxLuck = set[i];
            Cfg.OrdinaryChanceAtMaxLuck = 0.2f;
            Variants.NormaliseTargets();
            float sum = 0f;
            foreach (VariantTier t in Variants.Tiers) sum += t.ChanceAtMaxLuck;
            // The tiers share whatever ordinary leaves, 1 − 0.2 = 0.8.
            Assert.Equal(0.8f, sum, 5);
            // The zero becomes 0.001, so the raw sum is 0.6 + 0.001 + 3 × 0.2 = 1.201 and tier 1
            // ends at 0.001 × 0.8 / 1.201.
            Assert.Equal(0.001f * 0.8f / 1.201f, Variants.Tiers[1].ChanceAtMaxLuck, 6);
            // Scaling keeps the ratios, 0.6 : 0.2 = 3.
            Assert.Equal(3f, Variants.Tiers[0].ChanceAtMaxLuck / Variants.Tiers[2].ChanceAtMaxLuck, 4);
            Assert.Equal(0.8f, Rolls.TotalVariantChance(Cfg.LuckCurveKnee), 5);
        }

        [Fact]
        public void PickupIsAPureFunctionOfWeightAndNeverAMutation()
        {
            Pickup bottle = Pickups.All[2];
            float w; string why;
            Assert.True(Pickups.TryFindDebugWeight(bottle, out w, out why), why);
            // The bottle's weight lies below tier 0's lowest weight.
            Assert.True(w < Variants.Tiers[0].MinWeight);
            Creature fish = TestEnv.Fish(w);
            Assert.Same(bottle, Pickups.PickupOf(fish));
            Assert.Same(bottle, Pickups.PickupOf(TestEnv.Fish(w)));
            // A pickup replaces the name outright and sets worth to its own Worth, whatever the
            // input.
            Assert.Equal("Message in a Bottle", Pickups.DecorateName("Cod", fish));
            Assert.Equal(bottle.Worth, Pickups.AdjustWorth(999, fish));
            // Even with a certain mutation chance, a pickup never mutates and stays at variant
            // tier 0.
            Cfg.MutationChanceBase = 1f;
            Assert.Null(Mutations.MutationOf(fish));
            Assert.Equal(0, Variants.TierOf(fish));

            // A queued Mutation Catalyst charge passes a pickup by and goes on the next real fish.
            TestEnv.StartHost();
            // With the chance at zero, only the queued charge can mutate a fish.
            Cfg.MutationChanceBase = 0f;
            Mutations.ForceNextMutation = true;
            Mutations.OnCaught(fish, null);
            Assert.True(Mutations.ForceNextMutation);
            Creature real = TestEnv.Fish(1f);
            Mutations.OnCaught(real, null);
            Assert.False(Mutations.ForceNextMutation);
            Assert.NotNull(Mutations.MutationOf(real));
            Item notACreature = TestEnv.Make<Item>();
            notACreature._syncedRandomWeight.Value = w;
            Assert.Null(Pickups.PickupOf(notACreature));

            // 1.0x and the debug menu's tier midpoints are never pickups, even at full luck.
            Luck.Level = Cfg.LuckMaxLevel;
            foreach (float plain in new[] { 1f, 1.35f, 2f, 3.75f, 7.5f, 15.5f })
                Assert.Null(Pickups.PickupOf(TestEnv.Fish(plain)));

            Cfg.PickupChanceBase = 1f;                        // the gate always opens; the weights pick
            // With the first four pickup weights zeroed, the integer loop checks weights 1.0 to
            // 1.9 and each must pick the fifth pickup.
            for (int i = 0; i < 4; i++) Pickups.All[i].Weight = 0f;
            for (int w10 = 10; w10 < 20; w10++) Assert.Same(Pickups.All[4], Pickups.PickupOf(TestEnv.Fish(w10 / 10f)));
            // Disabled pickups return null and leave the name untouched.
            Cfg.EnablePickups = false;
            Assert.Null(Pickups.PickupOf(fish));
            Assert.Equal("Cod", Pickups.DecorateName("Cod", fish));
        }

        [Fact]
        public void ExtraHooksGateAndCap()
        {
            Cfg.HookCount = 4;
            // Extra hooks are off by default, so the configured four give a single hook.
            Assert.Equal(1, ExtraHooks.HookCount());           // off
            Cfg.EnableExtraHooks = true;
            Cfg.MaxHookCount = 3;
            // Once enabled, the count is capped by MaxHookCount: min(4, 3) = 3; zero is raised to
            // 1.
            Assert.Equal(3, ExtraHooks.HookCount());
            Cfg.HookCount = 0;
            Assert.Equal(1, ExtraHooks.HookCount());

            Bait bait = TestEnv.Make<Bait>();
            // The bait's ServerItemOnBait is set through its backing field by reflection, putting
            // a fish on it as the game's search would.
            FieldInfo gate = typeof(Bait).GetField("<ServerItemOnBait>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
            Item a = TestEnv.Fish(1f), b = TestEnv.Fish(1f), c = TestEnv.Fish(1f);
            gate.SetValue(bait, a);
            // With one hook, BeforeFind steps back and leaves the bait's fish in place.
            Assert.Null(ExtraHooks.BeforeFind(bait));         // one hook: the game's own single fish
            Assert.Same(a, bait.ServerItemOnBait);

            Cfg.HookCount = 3;
            // With spare hooks, BeforeFind takes the fish off the bait and returns it; AfterFind
            // then keeps it as held while the newly found fish stays on the bait.
            Assert.Same(a, ExtraHooks.BeforeFind(bait));      // steps aside
            Assert.Null(bait.ServerItemOnBait);
            gate.SetValue(bait, b);                           // the game found b
            ExtraHooks.AfterFind(bait, a);
            Assert.Same(b, bait.ServerItemOnBait);
            Assert.Equal(2, ExtraHooks.FishOn(bait));

            Assert.Same(b, ExtraHooks.BeforeFind(bait));
            // When the search leaves the bait empty, AfterFind puts the held fish back, and the
            // count stays at 2.
            ExtraHooks.AfterFind(bait, b);                    // found nothing: b goes back
            Assert.Same(b, bait.ServerItemOnBait);
            Assert.Equal(2, ExtraHooks.FishOn(bait));
            ExtraHooks.AfterFind(bait, b);                    // the same fish is not counted twice
            Assert.Equal(2, ExtraHooks.FishOn(bait));

            ExtraHooks.BeforeFind(bait);
            gate.SetValue(bait, c);
            ExtraHooks.AfterFind(bait, b);
            Assert.Equal(3, ExtraHooks.FishOn(bait));
            // Three fish fill three hooks, so BeforeFind stops clearing the bait.
            Assert.Null(ExtraHooks.BeforeFind(bait));         // every hook is taken
            Assert.Same(c, bait.ServerItemOnBait);

            // Destroying a held fish's object drops it from the count, freeing a hook for the next
            // search.
            UnityEngine.Object.DestroyImmediate(a.gameObject);
            Assert.Equal(2, ExtraHooks.FishOn(bait));
            Assert.Same(c, ExtraHooks.BeforeFind(bait));      // a hook came free
        }
    }
}
