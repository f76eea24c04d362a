using System;
using System.Reflection;
using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// The Lucky Charm stand. It takes the place of the Purchasable on a cloned shop stall, and using
    /// it asks the host for the next luck level; Luck.TryBuy there does the checks, charge, save and
    /// broadcast.
    /// </summary>
    public class LuckPurchasable : Purchasable
    {
        /// <summary>
        /// Reads the stall's interaction collider, drop point and models. They are protected on the
        /// game's Purchasable, and C# only lets a subclass reach them on its own type, so this uses
        /// reflection. A field that is not there comes back null.
        /// </summary>
        public static void EnsureFieldsFrom(Purchasable source, out Collider col, out Transform drop, out GameObject[] models)
        {
            col = null; drop = null; models = null;
            try
            {
                col = Read(source, "_interactCollider") as Collider;
                drop = Read(source, "_dropPoint") as Transform;
                models = Read(source, "_models") as GameObject[];
            }
            catch (Exception e) { Log.Ex("LuckPurchasable.EnsureFieldsFrom", e); }
        }

        private static object Read(Purchasable source, string field)
        {
            FieldInfo f = typeof(Purchasable).GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return f != null && source != null ? f.GetValue(source) : null;
        }

        /// <summary>
        /// Takes over the stall's collider, drop point and models. With HighlightModStands on, the
        /// models get the game's Outline, which is how it marks something that can be used.
        /// </summary>
        public void Configure(Collider col, Transform drop, GameObject[] models)
        {
            try
            {
                _interactCollider = col;
                _dropPoint = drop;
                _models = models;

                Cfg.EnsureLoaded();
                if (!Cfg.HighlightModStands || models == null) return;
                foreach (GameObject m in models)
                {
                    if (m == null) continue;
                    Outline o = m.GetComponent<Outline>();
                    if (o == null) o = m.AddComponent<Outline>();
                    o.enabled = true;
                }
            }
            catch (Exception e) { Log.Ex("LuckPurchasable.Configure", e); }
        }

        /// <summary>The game's interact step. On the host this buys at once; a client's request goes to the host.</summary>
        public override void Interact(Player player)
        {
            Net.SendBuyLuck(player);
        }

        /// <summary>For example "Lucky Charm - luck 3/125 - $1,200", or "(maxed)" at the cap.</summary>
        public override string GetPrompt()
        {
            try
            {
                Cfg.EnsureLoaded();
                int cost = Luck.CostForNextLevel();
                string head = "Lucky Charm - luck " + Luck.Level + "/" + Cfg.LuckMaxLevel;
                return cost < 0 ? head + " (maxed)" : head + " - $" + cost.ToString("N0");
            }
            catch (Exception e) { Log.Ex("LuckPurchasable.GetPrompt", e); return "Lucky Charm"; }
        }
    }

    /// <summary>
    /// The Ascension stand: the Lucky Charm stand selling ascension tiers through Ascension.TryBuy.
    /// </summary>
    public class AscensionPurchasable : LuckPurchasable
    {
        public override void Interact(Player player)
        {
            Net.SendBuyAscension(player);
        }

        /// <summary>The tier and the next price. Locked until the game is finished; no price at the top tier.</summary>
        public override string GetPrompt()
        {
            try
            {
                if (!Ascension.Unlocked) return "Ascension - finish the game first";
                int cost = Ascension.CostForNextLevel();
                string head = "Ascension - tier " + Ascension.Level;
                return cost < 0 ? head + " (top tier)" : head + " - next $" + cost.ToString("N0");
            }
            catch (Exception e) { Log.Ex("AscensionPurchasable.GetPrompt", e); return "Ascension"; }
        }
    }
}
