using System;
using System.Collections.Generic;
using System.Globalization;
using FishNet.Object;
using UnityEngine;

namespace HtfExpanded
{
    public static class Net
    {
        // Request codes sent from a client to the server through HTF's own Server behaviour
        // (Server.Instance.BuyBait); HandleServerRequest picks out the ones that are ours.
        public const byte CodeBuyLuck = 200;       // client -> server
        public const byte CodeRequestSync = 201;   // client -> server
        public const byte CodeBuyAscension = 202;  // client -> server (prestige)
        public const byte CodeStorageSync = 203;   // client -> server (body = page requested)
        public const byte CodeStorageDeposit = 204;// client -> server (body = inventory slot)
        public const byte CodeStorageWithdraw = 205;// client -> server (body = stored index)
        /// <summary>
        /// Items per storage page; a page request carries its index, not an offset.
        /// </summary>
        public const int StoragePageSize = 30;
        // Invisible marker prefix that identifies this mod's chat payloads.
        private const string Marker = "\u2063HTFX|";
        /// <summary>
        /// Deposit and withdraw replies resend the page the acting player last asked for (this
        /// one, the last page anyone asked for, when that player never asked), so the player who
        /// acted stays on the page they were looking at.
        /// </summary>
        private static int _lastStoragePage;
        private static readonly Dictionary<Player, int> _storagePages = new Dictionary<Player, int>();

        public static bool IsServer
        {
            get
            {
                try { return Server.Instance != null && Server.Instance.IsServerInitialized; }
                catch { return false; }
            }
        }

        // The body int's meaning depends on the code: luck/ascension buys ignore it, a
        // storage sync treats it as the page to send back, deposit/withdraw treat it as a
        // slot/index. One method instead of several near-identical sends.
        private static void Send(string what, byte code, Player player, int payload = 0)
        {
            try
            {
                if (player == null) { Log.Warn(what + " ignored: no player"); return; }
                if (Server.Instance == null) { Log.Warn(what + " ignored: no Server instance yet"); return; }

                // The host handles its own requests directly instead of routing them through the
                // network call.
                if (IsServer) { HandleServerRequest(player, code, payload); return; }

                // BuyBait is the transport; its cost argument carries the payload described above.
                Server.Instance.BuyBait(player, code, payload);
            }
            catch (Exception e) { Log.Ex("Net.Send(" + what + ")", e); }
        }

        public static void SendBuyLuck(Player player) { Send("buy luck", CodeBuyLuck, player); }
        public static void SendBuyAscension(Player player) { Send("buy ascension", CodeBuyAscension, player); }
        public static void SendSyncRequest(Player player) { Send("sync request", CodeRequestSync, player); }

        public static void SendStorageSync(Player player, int page)
        {
            Send("storage sync", CodeStorageSync, player, page);
        }

        public static void SendStorageDeposit(Player player, int slot)
        {
            Send("storage deposit", CodeStorageDeposit, player, slot);
        }

        public static void SendStorageWithdraw(Player player, int index)
        {
            Send("storage withdraw", CodeStorageWithdraw, player, index);
        }

        // Returns false for codes that aren't ours, so the caller can pass everything else through.
        public static bool HandleServerRequest(Player player, byte code, int cost)
        {
            try
            {
                if (code == CodeBuyLuck) { Luck.TryBuy(player); return true; }
                if (code == CodeBuyAscension) { Ascension.TryBuy(player); return true; }
                if (code == CodeRequestSync) { BroadcastState(); return true; }
                if (code == CodeStorageSync) { if (player != null) _storagePages[player] = cost; BroadcastStoragePage(cost); return true; }
                if (code == CodeStorageDeposit || code == CodeStorageWithdraw)
                {
                    PlayerInventory inv = player != null ? player.Inventory : null;
                    string why;
                    bool ok = code == CodeStorageDeposit
                        ? Backpack.Deposit(inv, cost, out why)
                        : Backpack.Withdraw(inv, cost, out why);
                    if (!ok) Log.Info("storage request refused: " + why);

                    // Always re-broadcast whatever the server now knows - including after a
                    // refused request, so a client stuck on a stale view corrects itself.
                    int page;
                    if (player == null || !_storagePages.TryGetValue(player, out page)) page = _lastStoragePage;
                    BroadcastStoragePage(page);
                    return true;
                }
            }
            catch (Exception e) { Log.Ex("Net.HandleServerRequest", e); }
            // Reached for foreign codes and after an exception, so a failure lets the game handle
            // the request too.
            return false;
        }

        // Luck and Ascension share ONE broadcast, so the two values always arrive together.
        public static void BroadcastState()
        {
            try
            {
                if (OnlineChatManager.Instance == null) return;
                OnlineChatManager.Instance.SendChatMessage(0UL, Marker
                    + "luck=" + Luck.Level.ToString(CultureInfo.InvariantCulture)
                    + ";asc=" + Ascension.Level.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception e) { Log.Ex("Net.BroadcastState", e); }
        }

        // Each storage page goes out as ONE chat payload.
        public static void BroadcastStoragePage(int page)
        {
            try
            {
                if (!IsServer) return; // only the server broadcasts storage
                // Negative pages are stored and sent as page 0.
                _lastStoragePage = Mathf.Max(0, page);
                if (OnlineChatManager.Instance == null) return;
                OnlineChatManager.Instance.SendChatMessage(0UL, Marker + "stor="
                    + Backpack.EncodePage(_lastStoragePage, StoragePageSize));
            }
            catch (Exception e) { Log.Ex("Net.BroadcastStoragePage", e); }
        }

        [Obsolete("use BroadcastState")]
        public static void BroadcastLuck() { BroadcastState(); }

        public static bool InterceptChat(ulong from, string message)
        {
            try
            {
                if (string.IsNullOrEmpty(message) || !message.StartsWith(Marker, StringComparison.Ordinal)) return false;

                // The server owns luck, ascension and storage and is the only one that
                // broadcasts them; it never takes those values from chat, it only hides them.
                if (IsServer) return true;

                // Fields are key=value pairs split on ';', so a stor payload must not contain ';'.
                string[] fields = message.Substring(Marker.Length).Split(';');
                for (int i = 0; i < fields.Length; i++)
                {
                    int eq = fields[i].IndexOf('=');
                    // Entries with no '=' or an empty key are skipped.
                    if (eq <= 0) continue;
                    string key = fields[i].Substring(0, eq);
                    string value = fields[i].Substring(eq + 1);

                    if (key == "stor") { Backpack.ApplyRemotePage(value); continue; }

                    int level;
                    // A luck or asc value that isn't an invariant integer is ignored and the old
                    // level stays.
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out level)) continue;
                    if (key == "luck") Luck.Level = level;
                    else if (key == "asc") Ascension.Level = level;
                }
                // True for every marked message, even unparsed ones, so the raw payload never
                // shows in chat.
                return true;
            }
            catch (Exception e) { Log.Ex("Net.InterceptChat", e); return true; }
        }
    }
}
