using System;
using FishNet;
using UnityEngine;

namespace HtfExpanded
{
    // Money helpers: reading the balance safely and keeping payouts and item
    // worth from running past the limits of a 32-bit number.
    public static class Money
    {
        private static bool _saturationLogged;

        // The balance, or 0 if the wallet cannot be read yet.
        public static int Current
        {
            get
            {
                // While the wallet is unavailable this reads as 0, so the credit check sees the
                // full int range as room.
                try { return MoneyManager.Money; }
                catch { return 0; }
            }
        }

        private static bool SetBalance(int value)
        {
            try
            {
                // Only the server may write the synced value. On clients this returns false and
                // nothing changes.
                if (MoneyManager.Instance == null || !MoneyManager.Instance.IsServerInitialized) return false;
                MoneyManager.Instance._money.Value = value;
                return true;
            }
            catch (Exception e) { Log.Ex("Money.SetBalance", e); return false; }
        }

        // Un-wrap a balance that has already gone negative by restoring it to the limit.
        public static void RepairIfWrapped()
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.PreventMoneyOverflow) return;
                int b = Current;
                // A negative balance only arises from a wrap, since spending is refused when it
                // cannot be afforded.
                if (b >= 0) return;
                if (!SetBalance(int.MaxValue)) return;
                if (!_repairLogged)
                {
                    _repairLogged = true;
                    Log.Warn("balance was $" + b.ToString("N0") + ", which means an earlier payout ran past the $2,147,483,647"
                        + " limit and wrapped round. Restored to the limit."
                        + " Payouts are capped from here so it cannot happen again.");
                }
            }
            catch (Exception e) { Log.Ex("Money.RepairIfWrapped", e); }
        }
        private static bool _repairLogged;

        // What can still be added without the balance passing int.MaxValue.
        // Saturating rather than letting the addition run is what keeps the
        // balance from wrapping round.
        public static int ClampCredit(int amount)
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.PreventMoneyOverflow) return amount;
                // Only the size of a payout is compared against the room; a charge (a negative
                // amount) cannot run past the limit and passes as it is.
                int gain = Mathf.Abs(amount);
                int balance = Current;
                if (balance < 0) { RepairIfWrapped(); balance = Current; }
                // Example: a balance of 2,147,483,000 leaves room for 647, so a payout of 1,000 is
                // trimmed to 647.
                int room = int.MaxValue - balance;
                // Room is forced to at least 0, so a failed repair credits nothing instead of a
                // negative amount.
                if (room < 0) room = 0;
                if (gain <= room || amount < 0) return amount;
                if (!_saturationLogged)
                {
                    _saturationLogged = true;
                    Log.Info("payout of $" + gain.ToString("N0") + " trimmed to $" + room.ToString("N0")
                        + ": money is a 32-bit number and $2,147,483,647 is as high as it goes.");
                }
                return room;
            }
            catch (Exception e) { Log.Ex("Money.ClampCredit", e); return amount; }
        }

        // Caps a single item's worth at the configured maximum; 0 or less turns
        // the cap off.
        public static int ClampWorth(int worth)
        {
            try
            {
                Cfg.EnsureLoaded();
                if (Cfg.MaxItemWorth <= 0) return worth;
                if (worth <= Cfg.MaxItemWorth) return worth;
                return Cfg.MaxItemWorth;
            }
            catch { return worth; }
        }
    }
}
