/*
 * Holds one mutation's settings as public fields: multipliers, on-eat flags, hostility and damage,
 * a luck grant, earliest ascension tier, weight and colour.
 */
namespace HtfExpanded
{
    public sealed class Mutation
    {
        public string Name; public float HealMulti, FullnessMulti, HpMulti, WorthMulti, Weight;
        public bool PoisonOnEat, FireOnEat, IsHostile;
        public int HostileDamage, LuckGrantOnCatch;
        // The earliest ascension tier this can roll in. 0 means from the start.
        public int MinAscensionTier;
        public string Color;
        /// <summary>
        /// Arguments are positional and ordered unlike the fields: poison and fire precede worth,
        /// and weight comes just before colour.
        /// </summary>
        public Mutation(string n, float heal, float full, float hp, bool poison, bool fire, float worth,
                        bool hostile, int dmg, int luckGrant, int minAsc, float weight, string col)
        {
            Name = n; HealMulti = heal; FullnessMulti = full; HpMulti = hp; PoisonOnEat = poison;
            FireOnEat = fire; WorthMulti = worth; IsHostile = hostile; HostileDamage = dmg;
            LuckGrantOnCatch = luckGrant; MinAscensionTier = minAsc;
            Weight = weight; Color = col;
        }
    }
}
