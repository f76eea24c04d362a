using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// Adds tiers past the top of each weapon's bullet and sharpness ladders, and shows the
    /// next ones in the debug menu.
    /// </summary>
    public static class Upgrades
    {
        /// <summary>
        /// The game addresses at most this many tiers on one ladder.
        /// </summary>
        private const int MaxTiers = 255;

        /// <summary>
        /// Each stall's own MaxIndex before it was opened up, so turning UnlockShopCap off puts it back.
        /// </summary>
        private static readonly Dictionary<Purchasable, int> _stallTops = new Dictionary<Purchasable, int>();

        /// <summary>
        /// Called when a gun is created. Runs again on a copy of an extended gun, which is then
        /// cut back to the vanilla tiers its LadderMemory records before growing again.
        /// </summary>
        public static void ExtendGun(Attachments a)
        {
            try
            {
                Cfg.EnsureLoaded();
                FieldInfo f = Field(a, "_bulletUpgrades");
                var ladder = (BulletUpgrade[])f.GetValue(a);
                if (ladder == null || ladder.Length == 0) return;
                LadderMemory mem = Memory(a);
                int vanilla = Vanilla(mem.VanillaBulletTiers, ladder.Length);
                mem.VanillaBulletTiers = vanilla;
                ladder = Grow(ladder, vanilla, Cfg.ExtraGunTiers, u => u.Damage, u => u.Cost,
                    (d, c) => new BulletUpgrade { Damage = d, Cost = c });
                f.SetValue(a, ladder);
                foreach (var s in UnityEngine.Object.FindObjectsByType<BulletPurchasable>(FindObjectsInactive.Include))
                    s.MaxIndex = StallTop(s, s.MaxIndex, vanilla - 1, ladder.Length - 1);
            }
            catch (Exception ex) { Log.Ex("Upgrades.ExtendGun", ex); }
        }

        /// <summary>The same for a melee weapon's sharpness ladder.</summary>
        public static void ExtendMelee(Melee m)
        {
            try
            {
                Cfg.EnsureLoaded();
                FieldInfo f = Field(m, "_sharpnessUpgrades");
                var ladder = (SharpnessUpgrade[])f.GetValue(m);
                if (ladder == null || ladder.Length == 0) return;
                LadderMemory mem = Memory(m);
                int vanilla = Vanilla(mem.VanillaSharpnessTiers, ladder.Length);
                mem.VanillaSharpnessTiers = vanilla;
                ladder = Grow(ladder, vanilla, Cfg.ExtraMeleeTiers, u => u.Damage, u => u.Cost,
                    (d, c) => new SharpnessUpgrade { Damage = d, Cost = c });
                f.SetValue(m, ladder);
                foreach (var s in UnityEngine.Object.FindObjectsByType<SharpnessPurchasable>(FindObjectsInactive.Include))
                    s.MaxIndex = StallTop(s, s.MaxIndex, vanilla - 1, ladder.Length - 1);
            }
            catch (Exception ex) { Log.Ex("Upgrades.ExtendMelee", ex); }
        }

        /// <summary>
        /// The next `count` tiers after `current`, one line each: index, damage and price, with
        /// the tiers past the vanilla count marked as added.
        /// </summary>
        public static string LadderPreview(object owner, string fieldName, int current, int count)
        {
            try
            {
                var ladder = Field(owner, fieldName).GetValue(owner) as Array;
                if (ladder == null) return "no ladder";
                int vanilla = ladder.Length;
                var comp = owner as Component;
                LadderMemory mem = comp != null ? comp.GetComponent<LadderMemory>() : null;
                if (mem != null)
                {
                    int v = fieldName == "_bulletUpgrades" ? mem.VanillaBulletTiers : mem.VanillaSharpnessTiers;
                    if (v > 0) vanilla = v;
                }
                var sb = new StringBuilder();
                int i = current + 1;
                for (; i < ladder.Length && i <= current + count; i++)
                {
                    object u = ladder.GetValue(i);
                    if (u == null) continue;
                    sb.Append("tier ").Append(i).Append(": damage ").Append(Int(u, "Damage").ToString("N0"))
                      .Append(", $").Append(Int(u, "Cost").ToString("N0"))
                      .Append(i >= vanilla ? "  (added)" : "").Append('\n');
                }
                if (i >= ladder.Length) sb.Append("top of the ladder (" + ladder.Length + " tiers, " + vanilla + " vanilla)");
                return sb.ToString().TrimEnd('\n');
            }
            catch (Exception ex) { return "ladder unavailable: " + ex.Message; }
        }

        /// <summary>
        /// The first `vanilla` tiers kept as they are, then the added ones. -1 extra means as many
        /// as make 255 in all. Each added tier multiplies damage and price by the same rate: the one
        /// that lands the last tier on the ceiling, or the configured growth if that is lower.
        /// Prices start from the last vanilla price, never below GunMinTierCost.
        /// </summary>
        private static T[] Grow<T>(T[] ladder, int vanilla, int extra, Func<T, int> damage, Func<T, int> cost, Func<int, int, T> make)
        {
            int n = extra < 0 ? MaxTiers - vanilla : Math.Min(extra, MaxTiers - vanilla);
            if (n < 0) n = 0;
            T[] grown = new T[vanilla + n];
            Array.Copy(ladder, grown, vanilla);
            T top = ladder[vanilla - 1];
            double d0 = Math.Max(1, damage(top));
            double c0 = Math.Max(Math.Max(1, cost(top)), Cfg.GunMinTierCost);
            double dg = Rate(d0, Cfg.GunDamageCeiling, Cfg.GunDamageGrowth, n);
            double cg = Rate(c0, Cfg.GunCostCeiling, Cfg.GunCostGrowth, n);
            int d = damage(top), c = cost(top);
            for (int k = 1; k <= n; k++)
            {
                // At least one more than the tier below, so rounding never gives two equal tiers;
                // never past the ceilings.
                d = (int)Math.Min(Cfg.GunDamageCeiling, Math.Max(d + 1.0, Math.Round(d0 * Math.Pow(dg, k))));
                c = (int)Math.Min(Cfg.GunCostCeiling, Math.Max(c + 1.0, Math.Max(Cfg.GunMinTierCost, Math.Round(c0 * Math.Pow(cg, k)))));
                grown[vanilla + k - 1] = make(d, c);
            }
            return grown;
        }

        /// <summary>
        /// The rate that takes `from` to `ceiling` in `n` steps, capped at `growth` and never below 1.
        /// </summary>
        private static double Rate(double from, double ceiling, double growth, int n)
        {
            if (n <= 0) return 1.0;
            return Math.Max(1.0, Math.Min(growth, Math.Pow(ceiling / from, 1.0 / n)));
        }

        /// <summary>
        /// A stall whose own top was the last vanilla tier sells up to the new top with
        /// UnlockShopCap on, and goes back to its own top with it off. Other stalls keep theirs.
        /// </summary>
        private static int StallTop(Purchasable stall, int max, int vanillaTop, int newTop)
        {
            int own;
            if (!_stallTops.TryGetValue(stall, out own)) own = max;
            if (own != vanillaTop) return max;
            if (!Cfg.UnlockShopCap) return own;
            _stallTops[stall] = own;
            return Math.Max(max, newTop);
        }

        /// <summary>The count a LadderMemory already holds (a copied weapon), else the ladder's own length.</summary>
        private static int Vanilla(int remembered, int length)
        {
            return remembered > 0 && remembered < length ? remembered : length;
        }

        private static LadderMemory Memory(Component c)
        {
            LadderMemory mem = c.GetComponent<LadderMemory>();
            if (mem == null) mem = c.gameObject.AddComponent<LadderMemory>();
            return mem;
        }

        /// <summary>Looks through the base classes too, since the ladder fields are private.</summary>
        private static FieldInfo Field(object owner, string name)
        {
            for (Type t = owner.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f;
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        private static int Int(object o, string field)
        {
            return Convert.ToInt32(o.GetType().GetField(field).GetValue(o));
        }
    }
}
