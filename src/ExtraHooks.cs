using System;
using System.Reflection;
using FishNet.Connection;
using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// Several fish on one lure at a time.
    ///
    /// Before the game looks for a fish, the one on the bait's catch gate is set aside
    /// so another can be found; afterwards the set-aside fish is kept as an extra on the
    /// line. Extras are released whenever the line is reset or reeled in.
    /// </summary>
    public static class ExtraHooks
    {
        private static FieldInfo _serverItemBacking;
        private static bool _warned;
        private static int _declinesLogged;

        /// <summary>
        /// Always at least 1; with the feature off the line holds exactly the one fish the game
        /// gives it.
        /// </summary>
        public static int HookCount()
        {
            Cfg.EnsureLoaded();
            if (!Cfg.EnableExtraHooks) return 1;
            // For example HookCount 5 with MaxHookCount 3 gives 3, and 0 gives 1.
            return Mathf.Clamp(Cfg.HookCount, 1, Cfg.MaxHookCount);
        }

        /// <summary>
        /// The field lookup is cached and the warning logged once, so a failed lookup repeats the
        /// reflection each call but stays quiet after the first.
        /// </summary>
        private static bool CanReachGate()
        {
            if (_serverItemBacking != null) return true;
            // Reaches the compiler-made backing field because the property has no setter that can
            // be called here.
            _serverItemBacking = typeof(Bait).GetField("<ServerItemOnBait>k__BackingField",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (_serverItemBacking == null && !_warned)
            {
                _warned = true;
                Log.Warn("extra hooks are off on this build of the game: Bait.ServerItemOnBait cannot be reached, so the line keeps its one fish.");
            }
            return _serverItemBacking != null;
        }

        private static Item GetGate(Bait bait)
        {
            return _serverItemBacking.GetValue(bait) as Item;
        }

        private static void SetGate(Bait bait, Item value)
        {
            _serverItemBacking.SetValue(bait, value);
        }

        /// <summary>How many fish are on this lure: the extras plus the one on the gate.</summary>
        public static int FishOn(Bait bait)
        {
            if (bait == null) return 0;
            BaitHooks h = BaitHooks.Of(bait);
            if (h == null) return 0;
            h.Prune();
            int n = h.Extra.Count;
            // Reading the gate may throw while the object is not ready; the fish is then simply
            // not counted.
            try { if (bait.ServerItemOnBait != null) n++; } catch { }
            return n;
        }

        private static void Decline(string why)
        {
            // Only the first 8 declines are logged, so a long session does not flood the log.
            if (_declinesLogged >= 8) return;
            _declinesLogged++;
            Log.Info("extra hook: not trying for another fish - " + why);
        }

        /// <summary>
        /// Prefix for <c>Bait.TryFindFish</c>. Steps out of the way so the game can find
        /// the next fish, and returns the one it is holding so it can be put back.
        /// Returning null lets the game play the normal single-fish hook.
        /// </summary>
        public static Item BeforeFind(Bait bait)
        {
            try
            {
                if (bait == null) return null;
                int cap = HookCount();
                if (cap <= 1) return null;
                if (!CanReachGate()) { Decline("the game's catch gate cannot be reached"); return null; }
                Item gate = GetGate(bait);
                if (gate == null) return null;          // nothing on the hook: the game handles it
                BaitHooks h = BaitHooks.Of(bait);
                h.Prune();
                // The gate fish counts as one hook, so with cap 3 and two extras there is no room
                // left.
                if (1 + h.Extra.Count >= cap) { Decline("all " + cap + " hook(s) already have a fish"); return null; }
                // Emptying the gate is what lets the game's search pick a new fish; AfterFind must
                // put the old one back or keep it as an extra.
                SetGate(bait, null);
                Decline("stepping aside to try for fish " + (2 + h.Extra.Count)
                    + " (the game still has to want to bite)");
                return gate;
            }
            catch (Exception e) { Log.Ex("ExtraHooks.BeforeFind", e); }
            return null;
        }

        /// <summary>
        /// Postfix for <c>Bait.TryFindFish</c>. Keeps the freshly drawn fish on the line.
        /// </summary>
        public static void AfterFind(Bait bait, Item displaced)
        {
            try
            {
                if (bait == null || displaced == null) return;
                if (!CanReachGate()) return;
                Item gate = GetGate(bait);
                // Nothing was found, so the displaced fish goes back on the gate and the line is
                // as it was.
                if (gate == null) { SetGate(bait, displaced); return; }      // game found nothing
                // The game handed back the same fish; keeping it as an extra too would count it
                // twice.
                if (gate == displaced) return;
                BaitHooks h = BaitHooks.Of(bait);
                h.Prune();
                // The displaced fish becomes an extra and the newly found one stays on the gate.
                if (!h.Extra.Contains(displaced)) h.Extra.Add(displaced);
                Log.Info("extra hook: " + (1 + h.Extra.Count) + " fish on the line (up to " + HookCount() + ")");
            }
            catch (Exception e) { Log.Ex("ExtraHooks.AfterFind", e); }
        }

        /// <summary>Hands every extra fish back. Called whenever the line is reset or reeled in.</summary>
        public static void ReleaseExtras(FishingRod rod)
        {
            try
            {
                if (rod == null) return;
                Bait bait = rod.Bait;
                if (bait == null) return;
                BaitHooks h = bait.GetComponent<BaitHooks>();
                if (h == null || h.Extra.Count == 0) return;
                int given = 0;
                for (int i = 0; i < h.Extra.Count; i++)
                {
                    Item item = h.Extra[i];
                    if (item == null) continue;
                    // Detaches each extra from the rod; the gate fish is left to the game's own
                    // reset.
                    item.SetAttachedRod(null);
                    given++;
                }
                h.Extra.Clear();
                // Resetting the counter makes the next fish attached count as hook 0 again, so it
                // is not shifted.
                h.LocalAttachCount = 0;
                if (given > 0) Log.Info("extra hook: let go of " + given + " extra fish");
            }
            catch (Exception e) { Log.Ex("ExtraHooks.ReleaseExtras", e); }
        }

        private static FieldInfo _jointField;

        /// <summary>
        /// Swings the second and later hooks a little to either side of the line by
        /// shifting the connected anchor of the joint that ties the fish to the bait.
        ///
        /// Hook 0 (the first fish attached) is never moved.
        /// </summary>
        public static void SpreadHook(Item item, FishingRod rod)
        {
            try
            {
                if (item == null || rod == null) return;
                Cfg.EnsureLoaded();
                if (!Cfg.EnableExtraHooks || HookCount() <= 1) return;
                if (Cfg.HookSpread <= 0f) return;
                Bait bait = rod.Bait;
                if (bait == null) return;
                BaitHooks h = BaitHooks.Of(bait);
                // Counts attach calls on this client, not fish on the gate, and is only reset by
                // ReleaseExtras and Forget.
                int index = h.LocalAttachCount++;
                if (index <= 0) return;
                if (_jointField == null)
                    _jointField = typeof(Item).GetField("_jointToBait", BindingFlags.NonPublic | BindingFlags.Instance);
                // Falls back to any FixedJoint on the item when the private field cannot be found
                // by name.
                FixedJoint joint = _jointField != null ? _jointField.GetValue(item) as FixedJoint : item.GetComponent<FixedJoint>();
                if (joint == null) return;
                // Down and to alternating sides so each fish hangs apart from the others.
                float outward = Cfg.HookSpread * index;
                // Odd hooks go to one side and even to the other; with spread 0.1, hook 1 drops
                // 0.1 and shifts -0.07, hook 2 drops 0.2 and shifts 0.07.
                float drop = Cfg.HookSpread * 0.7f * (index % 2 == 0 ? 1f : -1f);
                Vector3 before = joint.connectedAnchor;
                // The shift adds to the current anchor, so calling this twice for the same fish
                // moves it twice.
                joint.connectedAnchor = before + new Vector3(drop, -outward, 0f);
                Log.Info("extra hook: hung fish " + (index + 1) + " at "
                    + joint.connectedAnchor.ToString("0.000") + " (was " + before.ToString("0.000") + ")");
            }
            catch (Exception e) { Log.Ex("ExtraHooks.SpreadHook", e); }
        }

        /// <summary>Clears the extras kept for this bait.</summary>
        public static void Forget(Bait bait)
        {
            try
            {
                if (bait == null) return;
                BaitHooks h = bait.GetComponent<BaitHooks>();
                if (h != null) { h.Extra.Clear(); h.LocalAttachCount = 0; }
            }
            catch (Exception e) { Log.Ex("ExtraHooks.Forget", e); }
        }
    }
}
