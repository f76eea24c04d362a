using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// Per-weapon record of the bullet and sharpness tier counts the game itself
    /// gave the weapon.
    /// </summary>
    public class LadderMemory : MonoBehaviour
    {
        /// <summary>
        /// Holds the tier counts the game itself gave the weapon, so the game's own values can be
        /// told apart from extra tiers.
        /// </summary>
        public int VanillaBulletTiers;
        public int VanillaSharpnessTiers;
    }
}
