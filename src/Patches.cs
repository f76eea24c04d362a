using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// The Harmony patches that join the plug-in to the game. Each one hands over to a
    /// handler elsewhere in src/ and catches its own failures, so nothing reaches the game.
    /// </summary>
    public static class GamePatches
    {
        private static bool _booted;

        /// <summary>
        /// Patches each target on its own, so a method this build of the game lacks costs one
        /// warning and the rest still apply. Getters are named get_X.
        /// </summary>
        public static void Apply(Harmony h)
        {
            int ok = 0, all = 0;
            Action<Type, string, string, string> p = (t, method, pre, post) =>
            {
                all++;
                if (Patch(h, t, method, pre, post)) ok++;
            };
            p(typeof(SaveManager), "LoadAllServers", "LoadAllPre", null);
            p(typeof(Server), "OnStartServer", null, "ServerStartPost");
            p(typeof(SaveManager), "OnServerLoaded", null, "LoadedPost");
            p(typeof(SaveManager), "SaveServer", null, "SavePost");
            p(typeof(CanvasManager), "ShowMainMenu", null, "MainMenuPost");
            p(typeof(OnlineChatManager), "SendLocalChat", "LocalChatPre", null);
            p(typeof(OnlineChatManager), "ReceiveChatMessage", "ReceiveChatPre", null);
            p(typeof(Server), "BuyBait", "BuyBaitPre", null);
            p(typeof(Bait), "TryFindFish", "FindPre", "FindPost");
            p(typeof(Item), "AttachToBait", null, "AttachPost");
            p(typeof(FishingRod), "ResetLine", "ReleasePre", null);
            p(typeof(FishingRod), "ReelIn", "ReleasePre", null);
            p(typeof(Bait), "Launch", "ForgetPre", null);
            p(typeof(Bait), "OnDestroy", "ForgetPre", null);
            p(typeof(Creature), "OnStartServer", null, "SpawnServerPost");
            p(typeof(Creature), "OnStartClient", null, "SpawnClientPost");
            p(typeof(FishingRod), "ServerCatchFish", null, "CatchPost");
            p(typeof(PlayerVitals), "Eat", "EatPre", null);
            p(typeof(Creature), "get_HealAmount", null, "HealPost");
            p(typeof(Creature), "get_FullnessAmount", null, "FullnessPost");
            p(typeof(Item), "GetName", null, "NamePost");
            p(typeof(Item), "get_TotalWorth", null, "WorthPost");
            p(typeof(Creature), "get_MaxHp", null, "MaxHpPost");
            p(typeof(MoneyManager), "AddMoney", "AddMoneyPre", null);
            p(typeof(PlayerKillScore), "SetTargetScore", null, "KillScorePost");
            p(typeof(Island), "Start", null, "IslandPost");
            p(typeof(PlayerInventory), "GetTotalSlots", null, "SlotsPost");
            p(typeof(Attachments), "Awake", null, "GunPost");
            p(typeof(Melee), "Awake", null, "MeleePost");
            Log.Info("patched " + ok + " of " + all + " game methods");
        }

        private static bool Patch(Harmony h, Type t, string method, string pre, string post)
        {
            try
            {
                MethodInfo target = AccessTools.Method(t, method);
                if (target == null) { Log.Warn("patch skipped: " + t.Name + "." + method + " was not found on this build of the game"); return false; }
                h.Patch(target,
                    pre == null ? null : new HarmonyMethod(AccessTools.Method(typeof(GamePatches), pre)),
                    post == null ? null : new HarmonyMethod(AccessTools.Method(typeof(GamePatches), post)));
                return true;
            }
            catch (Exception e) { Log.Warn("patch skipped: " + t.Name + "." + method + ": " + e.Message); return false; }
        }

        // ---- saves and server ----------------------------------------------

        private static void LoadAllPre() { Hooks.BeforeLoadAllServers(); }
        private static void ServerStartPost() { Hooks.OnStartServer(); }

        /// <summary>
        /// A world has loaded: the mod's state first, then a wrapped balance is mended, then the
        /// menus are built again, so a switch saved in the settings panel takes effect.
        /// </summary>
        private static void LoadedPost() { Hooks.OnServerLoaded(); Money.RepairIfWrapped(); Hooks.Bootstrap(); }
        private static void SavePost() { Hooks.OnSaveServer(); }

        /// <summary>
        /// The UI exists once the main menu shows, so the mod's menus are first built then. The
        /// menu button has no setting of its own: the settings live in the panel it opens.
        /// </summary>
        private static void MainMenuPost(CanvasManager __instance)
        {
            try
            {
                if (!_booted) { _booted = true; Hooks.Bootstrap(); }
                MenuButton.Ensure(__instance, true);
            }
            catch (Exception e) { Log.Ex("GamePatches.MainMenu", e); }
        }

        // ---- chat and requests ---------------------------------------------

        /// <summary>A command the mod knows is swallowed, so it never goes out as chat.</summary>
        private static bool LocalChatPre(string text)
        {
            try { return !Commands.Handle(text); }
            catch (Exception e) { Log.Ex("GamePatches.LocalChat", e); return true; }
        }

        /// <summary>The mod's own payloads are hidden from the chat window.</summary>
        private static bool ReceiveChatPre(ulong senderId, string message)
        {
            try { return !Net.InterceptChat(senderId, message); }
            catch (Exception e) { Log.Ex("GamePatches.ReceiveChat", e); return true; }
        }

        /// <summary>
        /// On the host, the mod's request codes are handled and the game's bait purchase is
        /// skipped; every other code, and any call on a client, goes on to the game.
        /// </summary>
        private static bool BuyBaitPre(Player player, byte code, int cost)
        {
            try { return !(Net.IsServer && Net.HandleServerRequest(player, code, cost)); }
            catch (Exception e) { Log.Ex("GamePatches.BuyBait", e); return true; }
        }

        // ---- the line --------------------------------------------------------

        /// <summary>The fish set aside before the search is carried to the postfix in __state.</summary>
        private static void FindPre(Bait __instance, out Item __state)
        {
            __state = null;
            try { __state = ExtraHooks.BeforeFind(__instance); }
            catch (Exception e) { Log.Ex("GamePatches.FindPre", e); }
        }

        private static void FindPost(Bait __instance, Item __state)
        {
            try { ExtraHooks.AfterFind(__instance, __state); }
            catch (Exception e) { Log.Ex("GamePatches.FindPost", e); }
        }

        private static void AttachPost(Item __instance, FishingRod rod)
        {
            try { ExtraHooks.SpreadHook(__instance, rod); }
            catch (Exception e) { Log.Ex("GamePatches.Attach", e); }
        }

        /// <summary>Before a reset or a reel-in, so the extras are let go while the bait still holds them.</summary>
        private static void ReleasePre(FishingRod __instance)
        {
            try { ExtraHooks.ReleaseExtras(__instance); }
            catch (Exception e) { Log.Ex("GamePatches.Release", e); }
        }

        private static void ForgetPre(Bait __instance)
        {
            try { ExtraHooks.Forget(__instance); }
            catch (Exception e) { Log.Ex("GamePatches.Forget", e); }
        }

        // ---- creatures -------------------------------------------------------

        /// <summary>
        /// After the game's own weight roll, so the variant roll has the last word. The game set
        /// the health before it, so a live creature's health is set again from the final weight.
        /// </summary>
        private static void SpawnServerPost(Creature __instance)
        {
            try { Rolls.RollAtSpawn(__instance); if (__instance._hp.Value > 0) __instance._hp.Value = __instance.MaxHp; }
            catch (Exception e) { Log.Ex("GamePatches.SpawnServer", e); }
        }

        /// <summary>Runs on every machine: the looks that each one draws for itself.</summary>
        private static void SpawnClientPost(Creature __instance)
        {
            try
            {
                FishSize.Attach(__instance);
                MutationSkin.Attach(__instance);
                FishHealthBar.Attach(__instance);
                Pickups.ApplyModel(__instance);
            }
            catch (Exception e) { Log.Ex("GamePatches.SpawnClient", e); }
        }

        /// <summary>
        /// Only the rod's catch counts, not a withdraw or a debug spawn. The mutation comes
        /// before the pickup, so a Catalyst caught now is spent on the next catch, not on itself.
        /// </summary>
        private static void CatchPost(Item fish, Player catcher)
        {
            try
            {
                CatchStats.RecordCatch(fish);
                Mutations.OnCaught(fish, catcher);
                Pickups.OnCaught(fish, catcher);
            }
            catch (Exception e) { Log.Ex("GamePatches.Catch", e); }
        }

        /// <summary>Before the creature is gone, so its mutation can still be read.</summary>
        private static void EatPre(PlayerVitals __instance, Creature c)
        {
            try { Mutations.OnEaten(c, __instance.GetComponentInParent<Player>()); }
            catch (Exception e) { Log.Ex("GamePatches.Eat", e); }
        }

        private static void HealPost(Creature __instance, ref int __result)
        {
            try { Mutation m = Mutations.MutationOf(__instance); if (m != null) __result = Scale(__result, m.HealMulti); }
            catch (Exception e) { Log.Ex("GamePatches.Heal", e); }
        }

        private static void FullnessPost(Creature __instance, ref int __result)
        {
            try { Mutation m = Mutations.MutationOf(__instance); if (m != null) __result = Scale(__result, m.FullnessMulti); }
            catch (Exception e) { Log.Ex("GamePatches.Fullness", e); }
        }

        /// <summary>
        /// Worked in double, rounded and capped at int.MaxValue. Rounding, since a float 1.3 is
        /// just under 1.3 and a heal of 10 would truncate to 12.
        /// </summary>
        private static int Scale(int v, double multi)
        {
            double s = Math.Round(v * multi);
            return s >= int.MaxValue ? int.MaxValue : (int)s;
        }

        // ---- items -----------------------------------------------------------

        /// <summary>
        /// Built from the raw name each call, so nothing is prefixed twice. A pickup shows only
        /// its own name; a fish gets the variant, then the mutation in front of that.
        /// </summary>
        private static void NamePost(Item __instance, ref string __result)
        {
            try
            {
                string raw = __result;
                if (Pickups.PickupOf(__instance) != null) { __result = Pickups.DecorateName(raw, __instance); return; }
                __result = Mutations.DecorateName(Variants.DecorateName(raw, __instance), __instance);
            }
            catch (Exception e) { Log.Ex("GamePatches.Name", e); }
        }

        /// <summary>
        /// Variant, then ascension for creatures, then the mutation or the pickup's own worth;
        /// the configured cap goes on every item, which also mends one already past it.
        /// </summary>
        private static void WorthPost(Item __instance, ref int __result)
        {
            try
            {
                int w = Variants.AdjustWorth(__result, __instance);
                if (__instance is Creature) w = Scale(w, Ascension.ValueMultiplier());
                w = Pickups.PickupOf(__instance) != null ? Pickups.AdjustWorth(w, __instance) : Mutations.AdjustWorth(w, __instance);
                __result = Money.ClampWorth(w);
            }
            catch (Exception e) { Log.Ex("GamePatches.Worth", e); }
        }

        private static void MaxHpPost(Creature __instance, ref int __result)
        {
            try { __result = Mutations.ScaleMaxHp(Ascension.ScaleHp(__result), __instance); }
            catch (Exception e) { Log.Ex("GamePatches.MaxHp", e); }
        }

        // ---- money, score, island, slots, weapons ------------------------------

        /// <summary>Only dollars are the balance Money guards; doubloons pass as they are.</summary>
        private static void AddMoneyPre(ref int amount, Currency currency)
        {
            try { if (currency == Currency.Dollars) amount = Money.ClampCredit(amount); }
            catch (Exception e) { Log.Ex("GamePatches.AddMoney", e); }
        }

        private static void KillScorePost(PlayerKillScore __instance)
        {
            try { KillScoreUI.Rescale(__instance); }
            catch (Exception e) { Log.Ex("GamePatches.KillScore", e); }
        }

        private static void IslandPost(Island __instance)
        {
            try { Shop.OnIslandStart(__instance); }
            catch (Exception e) { Log.Ex("GamePatches.Island", e); }
        }

        /// <summary>
        /// Ascension adds AscensionSlotsPerTier slots a tier, but never past the hotbar's own
        /// slots (one per _items key), and never takes any away.
        /// </summary>
        private static void SlotsPost(PlayerInventory __instance, ref int __result)
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnableAscensionSlots) return;
                int extra = Ascension.Level * Cfg.AscensionSlotsPerTier;
                if (extra <= 0) return;
                int cap = __instance._items != null ? __instance._items.Count : 9;
                __result = Mathf.Max(__result, Mathf.Min(cap, __result + extra));
            }
            catch (Exception e) { Log.Ex("GamePatches.Slots", e); }
        }

        private static void GunPost(Attachments __instance)
        {
            try { Upgrades.ExtendGun(__instance); }
            catch (Exception e) { Log.Ex("GamePatches.Gun", e); }
        }

        private static void MeleePost(Melee __instance)
        {
            try { Upgrades.ExtendMelee(__instance); }
            catch (Exception e) { Log.Ex("GamePatches.Melee", e); }
        }
    }
}
