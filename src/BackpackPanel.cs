/*
 * Shows a mouse-driven overlay with three tabs (stored items, per-save catch records and credits)
 * that a configured key opens and closes. Bootstrap makes one persistent instance, and Update
 * reads the key every frame, closes the panel when the game pauses, and on a client watches the
 * storage snapshot sent by the host. Open builds the canvas once. After that, each Refresh
 * destroys the body's children, empties the hotspot list and redraws the active tab, registering a
 * click action for each cell as it is drawn. On the host, store and take calls run directly on
 * Backpack and redraw at once; on a client they go to the host, and the redraw waits for its
 * reply.
 */
using System;
using System.Collections.Generic;
using FishNet.Managing;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HtfExpanded
{
    /// <summary>
    /// Storage, trophies and credits on one panel. Press the key from Settings.cfg
    /// (`V` by default) to open or close it. Mouse only, frees the cursor, and
    /// saves on close.
    ///
    /// Storage is over the network so it is everyone's: the host's game does every move
    /// (taking an item is a despawn, which only the server may order), a client asks and
    /// reads back what arrived.
    /// </summary>
    public class BackpackPanel : MonoBehaviour
    {
        private enum Tab { Storage, Trophies, Credits }

        /// <summary>
        /// Set by Bootstrap. A non-null value makes later Bootstrap calls return early, so at most
        /// one panel object is created.
        /// </summary>
        private static BackpackPanel _instance;

        /// <summary>
        /// Panel size in canvas units against the 1920x1080 reference set in Build. The body gets
        /// PanelH - HeaderH - FooterH = 598 units of the height.
        /// </summary>
        private const float PanelW = 1160f;
        private const float PanelH = 700f;
        private const float HeaderH = 58f;
        private const float FooterH = 44f;

        /// <summary>
        /// Thirty storage cells to a page. The same product drives the page count, the cell loop
        /// and a client's offset into the host's page.
        /// </summary>
        private const int StorageCols = 6, StorageRows = 5;
        private const int TrophyRows = 11;             // one page of rows
        private const int CreditCols = 3, CreditRows = 8;

        /// <summary>
        /// Local aliases of the shared UiKit palette, so the drawing code can use short names.
        /// </summary>
        static readonly Color Shade     = UiKit.Shade;
        static readonly Color PanelBg   = UiKit.PanelBg;
        static readonly Color HeaderBg  = UiKit.HeaderBg;
        static readonly Color CellBg    = UiKit.CellBg;
        static readonly Color CellEmpty = UiKit.CellEmpty;
        static readonly Color TabOn     = UiKit.TabOn;
        static readonly Color TabOff    = UiKit.TabOff;
        static readonly Color Gold      = UiKit.Gold;
        static readonly Color TextLight = UiKit.TextLight;
        static readonly Color TextDim   = UiKit.TextDim;
        static readonly Color Warn      = UiKit.Warn;

        /// <summary>
        /// Set true only in Open, after the canvas exists, and cleared first thing in Close.
        /// </summary>
        public static bool IsOpen { get; private set; }

        private Canvas _canvas;
        private RectTransform _root;
        private RectTransform _body;
        private TextMeshProUGUI _titleText;
        private TextMeshProUGUI _footerText;
        private TextMeshProUGUI _countText;
        private Image _tabStorageBg;
        private Image _tabTrophiesBg;
        private Image _tabCreditsBg;
        /// <summary>
        /// One page index shared by all three tabs. Every tab switch and every Open sets it back to
        /// 0, and each tab's draw clamps it to that tab's own page count.
        /// </summary>
        private int _page;
        /// <summary>
        /// Unscaled time until which the footer keeps a Say message. Refresh writes the tab hint
        /// only after this time has passed, and because the value is unscaled, a zero timescale
        /// does not stretch the wait.
        /// </summary>
        private float _messageUntil;
        private bool _built;
        private Tab _tab = Tab.Storage;
        /// <summary>
        /// Replaced in Awake from the config value. V is only the fallback.
        /// </summary>
        private Key _toggleKey = Key.V;
        /// <summary>
        /// Filled while a tab is drawn and emptied by ClearBody, so it holds targets only for the
        /// cells currently built.
        /// </summary>
        private readonly UiKit.Hotspots _hotspots = new UiKit.Hotspots();

        public static void Bootstrap()
        {
            try
            {
                // The config is loaded before the switch is read. When the backpack is disabled no
                // object is made at all, and Open checks the switch again.
                Cfg.EnsureLoaded();
                if (!Cfg.EnableBackpack) return;
                if (_instance != null) return;
                // DontDestroyOnLoad keeps the panel alive across scene loads, together with the
                // canvas that Build later puts under it.
                var go = new GameObject("HTFX_BackpackPanel");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<BackpackPanel>();
                Log.Info("storage panel ready - press " + Cfg.BackpackKey + " to open");
                WarnIfKeyTaken();
            }
            catch (Exception e) { Log.Ex("BackpackPanel.Bootstrap", e); }
        }

        /// <summary>
        /// Name anything in the game's own input actions already bound to the storage key,
        /// since pressing it would then do both.
        ///
        /// One line either way.
        /// </summary>
        static void WarnIfKeyTaken()
        {
            try
            {
                Key wanted;
                // A key name that does not parse returns with no message at all. Awake falls back
                // to V in that case.
                if (!Enum.TryParse(Cfg.BackpackKey, true, out wanted)) return;
                var input = GameInfo.Input;
                if (input == null) return;
                var assets = input.actions;
                if (assets == null) return;

                // Example: Key.V gives the needle "/v", which a binding path such as
                // "<Keyboard>/v" ends with once lowercased.
                string needle = "/" + wanted.ToString().ToLowerInvariant();
                var taken = new List<string>();
                // Walks every action map and every action. Each action name is added only once, so
                // an action bound to the key twice is listed once.
                foreach (var map in assets.actionMaps)
                {
                    if (map == null) continue;
                    foreach (var action in map.actions)
                    {
                        if (action == null) continue;
                        // The try wraps a single action, so an action whose bindings cannot be
                        // read is skipped without losing the matches already found.
                        try
                        {
                            foreach (var binding in action.bindings)
                            {
                                // A player's override path wins over the default path, so the
                                // check follows the key the player actually uses.
                                string path = string.IsNullOrEmpty(binding.overridePath) ? binding.path : binding.overridePath;
                                if (string.IsNullOrEmpty(path)) continue;
                                // Only keyboard paths are compared. A mouse or gamepad path that
                                // happens to end the same way is not counted.
                                if (path.IndexOf("Keyboard", StringComparison.OrdinalIgnoreCase) < 0) continue;   // not a key bind
                                if (!path.ToLowerInvariant().EndsWith(needle, StringComparison.Ordinal)) continue;

                                string who = action.name;
                                if (!string.IsNullOrEmpty(who) && !taken.Contains(who)) taken.Add(who);
                            }
                        }
                        catch { }
                    }
                }

                // No match gives an info line. Otherwise a single warning lists every action
                // found.
                if (taken.Count == 0)
                {
                    Log.Info("the storage key (" + wanted + ") is not bound to anything in the game.");
                    return;
                }
                Log.Warn("the storage key (" + wanted + ") is also the game's key for: " + string.Join(", ", taken.ToArray())
                    + ". Opening storage will do both. Change BackpackKey in " + Cfg.Path + " to a free key.");
            }
            catch (Exception e) { Log.Ex("BackpackPanel.WarnIfKeyTaken", e); }
        }

        void Awake()
        {
            // Enum.TryParse leaves the out value at its default when it fails, so the key is set
            // back to V explicitly.
            if (!Enum.TryParse(Cfg.BackpackKey, true, out _toggleKey))
                _toggleKey = Key.V;
        }

        /// <summary>
        /// The configured key toggles the panel. While it is open, a pause or menu closes it,
        /// and the mouse drives hover and clicks.
        /// </summary>
        void Update()
        {
            try
            {
                var kb = Keyboard.current;
                // The toggle is read before the open check, so the same key both opens and closes
                // the panel.
                if (kb != null && kb[_toggleKey].wasPressedThisFrame) Toggle();

                if (!IsOpen) return;

                // Checked after the toggle. A press during a pause does nothing visible, because
                // Open also refuses while paused.
                if (Paused())
                {
                    // Escape opens the pause menu and we would keep floating over it.
                    Close();
                    return;
                }

                // While the panel is up the storage is whatever the host says it is, which
                // is redrawn whenever something of it arrives.
                PollRemote();

                // Hover and click run after any redraw from PollRemote, so they act on the
                // hotspots of the cells just drawn.
                HandleHover();
                var mouse = Mouse.current;
                if (mouse != null && mouse.leftButton.wasPressedThisFrame) HandleClick();
            }
            catch (Exception e) { Log.Ex("BackpackPanel.Update", e); }
        }

        /// <summary>
        /// True while the game's pause state is set or any of its menus is open.
        /// </summary>
        static bool Paused()
        {
            // Each check has its own try. A flag that throws counts as not set, and the next check
            // still runs.
            try { if (PauseManager.IsPaused) return true; } catch { }        // pause / chat
            try { if (MainMenuManager.IsInMenu) return true; } catch { }     // any menu
            return false;
        }

        public void Toggle()
        {
            if (IsOpen) Close(); else Open();
        }

        void Open()
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnableBackpack) return;
                if (Paused()) return;
                // The canvas is built on the first open only. If Build leaves no canvas, the panel
                // stays closed.
                if (!_built) { Build(); _built = true; }
                if (_canvas == null) return;
                IsOpen = true;
                _canvas.gameObject.SetActive(true);
                // Each open starts on page 0 with no pending footer message, so the tab hint shows
                // at once. The last tab chosen is kept.
                _page = 0;
                _messageUntil = 0f;
                SetCursor(true);
                // The request goes out before the first draw. A client's first Refresh shows the
                // mirror it already holds, and PollRemote redraws once the host's page arrives.
                RequestPageIfClient();
                Refresh();
            }
            catch (Exception e) { Log.Ex("BackpackPanel.Open", e); }
        }

        void Close()
        {
            try
            {
                // Cleared first, so Update stops driving the panel even if hiding or saving
                // throws.
                IsOpen = false;
                if (_canvas != null) _canvas.gameObject.SetActive(false);
                SetCursor(false);
                // Storage is saved on every close, including a close forced by a pause.
                Backpack.SaveNow();
            }
            catch (Exception e) { Log.Ex("BackpackPanel.Close", e); }
        }

        /// <summary>The game's own cursor unlock.</summary>
        static void SetCursor(bool show)
        {
            try { PlayerCamera.ToggleMouse(show); }
            catch (Exception e) { Log.Ex("BackpackPanel.SetCursor", e); }
        }

        // ----------------------------------------------------------------
        // Hotspots. The hit test, hover and click handling are UiKit's;
        // only what a click does is decided here.
        // ----------------------------------------------------------------

        void HandleHover()
        {
            _hotspots.Hover();
        }

        void HandleClick()
        {
            _hotspots.Click();
        }

        void Say(string text, bool warn)
        {
            // Four seconds of unscaled time. Say only changes the footer; the hint comes back at
            // the first Refresh after the deadline, since nothing else restores it.
            _messageUntil = Time.unscaledTime + 4f;
            if (_footerText != null)
            {
                _footerText.text = text;
                _footerText.color = warn ? Warn : TextDim;
            }
        }

        // ----------------------------------------------------------------
        // Building. All UGUI, through UiKit.
        // ----------------------------------------------------------------

        static TMP_FontAsset Font() { return UiKit.Font(); }

        /// <summary>
        /// Thin forwards to UiKit, so the drawing code below stays short.
        /// </summary>
        static RectTransform NewRect(string name, Transform parent) { return UiKit.NewRect(name, parent); }

        static Image NewImage(string name, Transform parent, Color color) { return UiKit.NewImage(name, parent, color); }

        static TextMeshProUGUI NewText(string name, Transform parent, string text, int size, Color color, TextAlignmentOptions align)
        {
            return UiKit.NewText(name, parent, text, size, color, align);
        }

        static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            UiKit.Place(rt, x, y, w, h);
        }

        static void Stretch(RectTransform rt)
        {
            UiKit.Stretch(rt);
        }

        void Build()
        {
            // The canvas becomes a child of the panel's own object and shares its lifetime.
            var go = new GameObject("HTFX_BackpackCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.transform.SetParent(transform, false);

            _canvas = go.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 5000;                       // over the game's own screens

            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // With a match of 0.5, the scale blends the width and height ratios to the reference.
            // The fixed-size panel therefore grows and shrinks with the screen on both axes.
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            // A full-screen backdrop behind the panel.
            var shade = NewImage("Shade", go.transform, Shade);
            Stretch(shade.rectTransform);

            var panel = NewImage("Panel", go.transform, PanelBg);
            _root = panel.rectTransform;
            // Centred anchors and pivot with a zero offset put the panel in the middle of the
            // screen at its fixed size.
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 0.5f);
            _root.anchoredPosition = Vector2.zero;
            _root.sizeDelta = new Vector2(PanelW, PanelH);

            var header = NewImage("Header", _root, HeaderBg);
            Place(header.rectTransform, 0f, 0f, PanelW, HeaderH);
            _titleText = NewText("Title", header.rectTransform, "Storage", 24, Gold, TextAlignmentOptions.Left);
            Place(_titleText.rectTransform, 20f, 12f, 300f, 34f);
            _countText = NewText("Count", header.rectTransform, "", 16, TextDim, TextAlignmentOptions.Right);
            Place(_countText.rectTransform, 900f, 18f, 240f, 26f);

            // The three tab images are kept as fields so that Refresh can recolour them and
            // register them again on every redraw. Their labels never change. They sit at x 300,
            // 458 and 616, each 150 wide with an 8-unit gap.
            _tabStorageBg = NewImage("TabStorage", header.rectTransform, TabOn);
            Place(_tabStorageBg.rectTransform, 300f, 12f, 150f, 34f);
            var l1 = NewText("TabStorageText", _tabStorageBg.rectTransform, "Storage", 16, TextLight, TextAlignmentOptions.Center);
            Stretch(l1.rectTransform);

            _tabTrophiesBg = NewImage("TabTrophies", header.rectTransform, TabOff);
            Place(_tabTrophiesBg.rectTransform, 458f, 12f, 150f, 34f);
            var l2 = NewText("TabTrophiesText", _tabTrophiesBg.rectTransform, "Trophies", 16, TextLight, TextAlignmentOptions.Center);
            Stretch(l2.rectTransform);

            _tabCreditsBg = NewImage("TabCredits", header.rectTransform, TabOff);
            Place(_tabCreditsBg.rectTransform, 616f, 12f, 150f, 34f);
            var l3 = NewText("TabCreditsText", _tabCreditsBg.rectTransform, "Credits", 16, TextLight, TextAlignmentOptions.Center);
            Stretch(l3.rectTransform);

            // Tabs rebuild their own content into the body rather than flipping visibility.
            _body = NewRect("Body", _root);
            // The body spans from the bottom of the header (y 58) down to the footer, 598 units
            // high.
            Place(_body, 0f, HeaderH, PanelW, PanelH - HeaderH - FooterH);

            _footerText = NewText("Footer", _root, "", 14, TextDim, TextAlignmentOptions.Left);
            Place(_footerText.rectTransform, 20f, PanelH - 34f, PanelW - 40f, 26f);

            // Stays hidden until Open activates it.
            go.SetActive(false);
        }

        void ClearBody()
        {
            _hotspots.Clear();
            if (_body == null) return;
            // Runs in reverse. Object.Destroy takes effect at the end of the frame, so the old
            // children still count here and are all gone before the next frame renders.
            for (int i = _body.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_body.GetChild(i).gameObject);
        }

        /// <summary>A registered hotspot - the test/hover/click machinery is shared.</summary>
        UiKit.Hotspot Clickable(Image bg, Action onClick)
        {
            return _hotspots.Add(bg, onClick);
        }

        // ----------------------------------------------------------------
        // Tabs.
        // ----------------------------------------------------------------

        void Refresh()
        {
            try
            {
                // Draws nothing until Build has run, so a call from a tab handler or PollRemote
                // before the first open has no effect.
                if (!_built || _canvas == null) return;
                // Clearing first means every hotspot registered below belongs to this draw.
                ClearBody();

                _tabStorageBg.color = _tab == Tab.Storage ? TabOn : TabOff;
                _tabTrophiesBg.color = _tab == Tab.Trophies ? TabOn : TabOff;
                _tabCreditsBg.color = _tab == Tab.Credits ? TabOn : TabOff;
                // The tab hotspots are registered again on every redraw, because ClearBody empties
                // the list. Base takes the colour just chosen, so hover starts from the on or off
                // colour. Only the storage tab asks the host for a page; the other tabs draw local
                // data.
                var t1 = Clickable(_tabStorageBg, delegate { _tab = Tab.Storage; _page = 0; RequestPageIfClient(); Refresh(); }); t1.Base = _tabStorageBg.color;
                var t2 = Clickable(_tabTrophiesBg, delegate { _tab = Tab.Trophies; _page = 0; Refresh(); }); t2.Base = _tabTrophiesBg.color;
                var t3 = Clickable(_tabCreditsBg, delegate { _tab = Tab.Credits; _page = 0; Refresh(); }); t3.Base = _tabCreditsBg.color;

                if (_tab == Tab.Storage) DrawStorage();
                else if (_tab == Tab.Trophies) DrawTrophies();
                else DrawCredits();

                // A Say message still inside its four seconds is left alone. Otherwise the hint
                // for the tab replaces it, and the storage wording differs between host and client
                // because only the host moves items.
                if (_footerText != null && Time.unscaledTime >= _messageUntil)
                {
                    _footerText.color = TextDim;
                    _footerText.text = _tab == Tab.Storage
                        ? (Net.IsServer ? "Click a pocket to store it. Click a stored item to take it back. Mouse only - press " + _toggleKey + " to close."
                                        : "Shared with the host. Click to ask - the host's game does the moving. Press " + _toggleKey + " to close.")
                        : (_tab == Tab.Trophies ? "Records for this save. Press " + _toggleKey + " to close."
                                                : "Thanks for playing. Press " + _toggleKey + " to close.");
                }
            }
            catch (Exception e) { Log.Ex("BackpackPanel.Refresh", e); }
        }

        // ----------------------------------------------------------------
        // Storage is over the network so it is everyone's. The host's game does every
        // move - taking an item is a despawn, which only the server may order - and a
        // client asks: it sends the pocket or the stored item's position, and the host
        // answers.
        // ----------------------------------------------------------------

        /// <summary>
        /// Ask the host for the page a client is looking at.
        /// </summary>
        void RequestPageIfClient()
        {
            try
            {
                // On the host, Backpack.Items is the storage itself, so there is nothing to ask
                // for.
                if (Net.IsServer) return;                 // we ARE the storage
                var player = Player.LocalPlayer;
                if (player == null) return;
                // Sends the panel's current page index. The reply fills Backpack's Remote fields,
                // which DrawStorage and PollRemote read.
                Net.SendStorageSync(player, _page);
            }
            catch (Exception e) { Log.Ex("BackpackPanel.RequestPageIfClient", e); }
        }

        /// <summary>
        /// Starts at -1 so that the first snapshot seen always differs. It is not reset on Open, so
        /// reopening over an unchanged snapshot adds no extra redraw.
        /// </summary>
        int _lastRemoteStamp = -1;

        /// <summary>
        /// On a client, redraw whenever what arrived from the host differs from what was
        /// last drawn, so no change to the storage needs its own redraw call.
        /// </summary>
        void PollRemote()
        {
            if (Net.IsServer) return;                    // we ARE the storage
            // Packs the host's count, the size of the received page and its page number into one
            // int. Example: 12 stored, 12 in the page, page 0 gives 12*1000 + 12*7 + 0 = 12084.
            // Storing one more gives 13091 and a redraw.
            int stamp = Backpack.RemoteCount * 1000 + Backpack.RemoteItems.Count * 7 + Backpack.RemotePage;
            if (stamp == _lastRemoteStamp) return;
            _lastRemoteStamp = stamp;
            // Redraws whichever tab is open, not only the storage tab.
            Refresh();
        }


        /// <summary>
        /// Returns null when there is no local player or reading one throws. Callers pass that null
        /// on to Backpack as it is.
        /// </summary>
        PlayerInventory Inventory()
        {
            try
            {
                var player = Player.LocalPlayer;
                return player != null ? player.Inventory : null;
            }
            catch { return null; }
        }

        void DrawStorage()
        {
            var inv = Inventory();
            bool server = Net.IsServer;
            // The host reads its full stored list and its own capacity. A client reads the mirror
            // of one page plus the count and capacity the host reported.
            List<StoredItem> contents = server ? Backpack.Items : Backpack.RemoteItems;
            int capacity = server ? Backpack.Capacity() : Backpack.RemoteCapacity;
            int total = server ? Backpack.Items.Count : Backpack.RemoteCount;
            // A client holds only the page the host last sent, so offset is the absolute position
            // of that page's first entry. Example: RemotePage 1 gives an offset of 30, so absolute
            // cell 35 maps to entry 5.
            int offset = server ? 0 : Backpack.RemotePage * StorageCols * StorageRows;

            _titleText.text = "Storage";
            _countText.text = total + " / " + capacity;

            // ---- Hotbar contents.
            const float colX = 24f;
            var h1 = NewText("PocketsLabel", _body, "Pockets", 17, Gold, TextAlignmentOptions.Left);
            Place(h1.rectTransform, colX, 14f, 240f, 24f);

            // Nine pocket cells are always laid out in a 3x3 grid at a 100 by 92 pitch. Those at
            // or past the unlocked count are drawn as locked and get no hotspot. Example: s = 4 is
            // column 1, row 1, at x 124, y 140.
            int unlocked = Backpack.HotbarSlots(inv);
            for (int s = 0; s < 9; s++)
            {
                int col = s % 3, row = s / 3;
                float x = colX + col * 100f, y = 48f + row * 92f;
                bool isUnlocked = s < unlocked;
                Item it = isUnlocked ? Backpack.HotbarItem(inv, s) : null;

                var bg = NewImage("Pocket" + s, _body,
                    isUnlocked ? (it != null ? CellBg : CellEmpty) : new Color(0.07f, 0.08f, 0.10f, 1f));
                Place(bg.rectTransform, x, y, 92f, 84f);
                if (!isUnlocked)
                {
                    var locked = NewText("PocketLocked" + s, bg.rectTransform, "locked", TrophyRows,
                        new Color(0.35f, 0.38f, 0.43f, 1f), TextAlignmentOptions.Center);
                    Stretch(locked.rectTransform);
                    continue;
                }

                var num = NewText("PocketNum" + s, bg.rectTransform, (s + 1).ToString(), TrophyRows, TextDim, TextAlignmentOptions.TopLeft);
                Place(num.rectTransform, 6f, 4f, 20f, 16f);

                if (it == null)
                {
                    var empty = NewText("PocketEmpty" + s, bg.rectTransform, "-", 14, new Color(0.30f, 0.34f, 0.39f, 1f), TextAlignmentOptions.Center);
                    Stretch(empty.rectTransform);
                    continue;
                }

                // Tier and name fall back to 0 and "?" if their lookups throw, so one unreadable
                // item does not stop the grid.
                int tier = 0; try { tier = Variants.TierOf(it); } catch { }
                string name = "?"; try { name = it.GetName(); } catch { }
                var nameText = NewText("PocketName" + s, bg.rectTransform, name, 12, TierColor(tier), TextAlignmentOptions.Center);
                Place(nameText.rectTransform, 4f, 20f, 84f, FooterH);

                // A for-loop variable is shared by every closure made in the loop, so each pocket
                // copies its own index before the delegate captures it.
                int slot = s;
                Clickable(bg, delegate { DoDeposit(slot); });
            }

            // Sits under the pocket grid. It is registered even when every pocket is empty, and
            // DoDepositAll reports that case.
            var stow = NewImage("StowAll", _body, new Color(0.16f, 0.22f, 0.18f, 1f));
            Place(stow.rectTransform, colX, 330f, 292f, 34f);
            var l2 = NewText("StowAllText", stow.rectTransform, "Stow everything", 14, TextLight, TextAlignmentOptions.Center);
            Stretch(l2.rectTransform);
            Clickable(stow, DoDepositAll);

            // ---- Stored grid. Cells are 118 wide on a 126 pitch.
            const float gridX = 344f;
            var head = NewText("StorageLabel", _body, "In storage", 17, Gold, TextAlignmentOptions.Left);
            Place(head.rectTransform, gridX, 14f, 300f, 24f);

            int perPage = StorageCols * StorageRows;
            // Pages cover whichever is larger, capacity or the stored count, so items beyond
            // capacity stay reachable. Example: capacity 40 with 12 stored gives ceil(40/30) = 2
            // pages; capacity 0 with nothing stored still gives one page.
            int pages = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(capacity, total) / (float)perPage));
            // Clamped here because capacity or count can shrink between draws, which would leave
            // _page past the last page.
            _page = Mathf.Clamp(_page, 0, pages - 1);
            for (int i = 0; i < perPage; i++)
            {
                // visible is the absolute storage position. Cells stop at the larger of capacity
                // and count, so the last page may be partly drawn.
                int visible = _page * perPage + i;
                if (visible >= Mathf.Max(capacity, total)) break;

                int col = i % StorageCols, row = i / StorageCols;
                float x = gridX + col * 126f, y = 48f + row * 96f;

                int idx = visible - offset;                     // position in what this machine holds
                // When a client's _page differs from the host's RemotePage, idx falls outside the
                // received page. Those cells draw empty until the host's reply arrives.
                bool occupied = idx >= 0 && idx < contents.Count;
                // Positions at or past capacity that still hold an item are tinted red-brown. They
                // stay clickable.
                bool locked = visible >= capacity;

                var bg = NewImage("Slot" + visible, _body,
                    occupied ? (locked ? new Color(0.22f, 0.14f, 0.12f, 1f) : CellBg) : CellEmpty);
                Place(bg.rectTransform, x, y, 118f, 88f);

                if (!occupied) continue;
                var item = contents[idx];

                var name = NewText("SlotName" + visible, bg.rectTransform, item.Label, 12, TierColor(item.Tier), TextAlignmentOptions.Top);
                Place(name.rectTransform, 5f, 6f, 108f, 40f);

                var sub = NewText("SlotSub" + visible, bg.rectTransform,
                    item.Weight.ToString("0.00") + "x   $" + item.Worth.ToString("N0"), TrophyRows, TextDim, TextAlignmentOptions.Bottom);
                Place(sub.rectTransform, 5f, 62f, 108f, 20f);

                // DoWithdraw receives the absolute position on both host and client, not the index
                // into the local list.
                int slot = visible;
                Clickable(bg, delegate { DoWithdraw(slot); });
            }

            // The pager spans all six columns: 126*5 + 118 = 748.
            if (pages > 1) DrawPager(gridX, 534f, 126f * (StorageCols - 1) + 118f, pages);
        }

        /// <summary>
        /// Shared by all three tabs. Prev and Next clamp the page to the range 0 to pages-1 and
        /// redraw, and both call RequestPageIfClient whichever tab is shown.
        /// </summary>
        void DrawPager(float x, float y, float w, int pages)
        {
            var prev = NewImage("PagePrev", _body, new Color(0.14f, 0.17f, 0.22f, 1f));
            Place(prev.rectTransform, x, y, 90f, 30f);
            var l = NewText("PagePrevText", prev.rectTransform, "< Prev", 13, TextLight, TextAlignmentOptions.Center);
            Stretch(l.rectTransform);
            Clickable(prev, delegate { _page = Mathf.Max(0, _page - 1); RequestPageIfClient(); Refresh(); });

            var label = NewText("PageLabel", _body, "Page " + (_page + 1) + " of " + pages, 13, TextDim, TextAlignmentOptions.Center);
            // The label fills the space between the two 90-wide buttons, leaving 6 units of margin
            // on each side.
            Place(label.rectTransform, x + 96f, y + 6f, w - 192f, 20f);

            var next = NewImage("PageNext", _body, new Color(0.14f, 0.17f, 0.22f, 1f));
            Place(next.rectTransform, x + w - 90f, y, 90f, 30f);
            var r = NewText("PageNextText", next.rectTransform, "Next >", 13, TextLight, TextAlignmentOptions.Center);
            Stretch(r.rectTransform);
            Clickable(next, delegate { _page = Mathf.Min(pages - 1, _page + 1); RequestPageIfClient(); Refresh(); });
        }

        void DrawTrophies()
        {
            _titleText.text = "Trophies";
            // The header count sums the per-save records. The lifetime total goes in the heading
            // drawn below.
            _countText.text = CatchStats.TotalCaught(CatchStats.PerSave).ToString("N0") + " this save";

            var species = new List<string>(CatchStats.PerSave.Keys);
            // Sorting case-insensitively keeps the row order, and so the paging, stable between
            // redraws.
            species.Sort(StringComparer.OrdinalIgnoreCase);

            if (species.Count == 0)
            {
                var e = NewText("TrophyEmpty", _body, "Nothing caught yet - go fishing.", 16, TextDim, TextAlignmentOptions.Center);
                Place(e.rectTransform, 0f, 120f, PanelW, 30f);
                return;
            }

            // Eleven rows per page. Example: 25 species gives ceil(25/11) = 3 pages, and the last
            // page holds 3 rows.
            int pages = Mathf.Max(1, Mathf.CeilToInt(species.Count / (float)TrophyRows));
            _page = Mathf.Clamp(_page, 0, pages - 1);

            var heading = NewText("TrophyHead", _body,
                "Lifetime: " + CatchStats.TotalCaught(CatchStats.Lifetime).ToString("N0") + " caught", 14, TextDim, TextAlignmentOptions.Left);
            Place(heading.rectTransform, 24f, 12f, 600f, 22f);

            for (int row = 0; row < TrophyRows; row++)
            {
                int i = _page * TrophyRows + row;
                if (i >= species.Count) break;
                var rec = CatchStats.PerSave[species[i]];

                // Rows alternate colours and are 44 high on a 48 pitch.
                var bg = NewImage("TrophyRow" + row, _body, (row % 2 == 0) ? CellBg : CellEmpty);
                Place(bg.rectTransform, 24f, 42f + row * 48f, PanelW - 48f, 44f);

                var name = NewText("TrophyName" + row, bg.rectTransform, rec.Species, 15, TextLight, TextAlignmentOptions.Left);
                Place(name.rectTransform, 12f, 4f, 260f, 36f);

                var total = NewText("TrophyCount" + row, bg.rectTransform, rec.TotalCaught.ToString("N0") + " caught", 13, TextDim, TextAlignmentOptions.Left);
                Place(total.rectTransform, 280f, 4f, 130f, 36f);

                // The highest tier caught, with its count and best weight.
                string best = "ordinary only";
                Color bestColor = TextDim;
                // TierCounts and TierBestWeight are indexed by tier, with 0 for ordinary, while
                // Tiers starts at tier 1, hence Tiers[tier - 1]. Example: with three tiers and
                // TierCounts {5, 0, 2, 0}, tier 3 is skipped at count 0 and tier 2 wins, naming
                // Tiers[1]. A record array shorter than the tier list skips the missing tiers.
                for (int tier = Variants.Tiers.Length; tier >= 1; tier--)
                {
                    if (rec.TierCounts.Length <= tier || rec.TierCounts[tier] <= 0) continue;
                    best = Variants.Tiers[tier - 1].Name + "  x" + rec.TierCounts[tier] + "   best " + rec.TierBestWeight[tier].ToString("0.000") + "x";
                    bestColor = TierColor(tier);
                    break;                       // highest tier found only
                }
                var bestText = NewText("TrophyBest" + row, bg.rectTransform, best, 13, bestColor, TextAlignmentOptions.Left);
                Place(bestText.rectTransform, 420f, 4f, 420f, 36f);

                // Index 0 holds the ordinary best weight. An empty array or a zero weight leaves
                // this column blank.
                float ordinary = rec.TierBestWeight.Length > 0 ? rec.TierBestWeight[0] : 0f;
                var ord = NewText("TrophyOrd" + row, bg.rectTransform, ordinary > 0f ? "best ordinary " + ordinary.ToString("0.000") + "x" : "", 12, TextDim, TextAlignmentOptions.Right);
                Place(ord.rectTransform, 852f, 4f, 248f, 36f);
            }

            // Placed at PanelH - 126 = 574 in body space, below the last of the 11 rows, which
            // ends at 42 + 10*48 + 44 = 566.
            if (pages > 1) DrawPager(24f, PanelH - 126f, PanelW - 48f, pages);
        }

        void DrawCredits()
        {
            _titleText.text = "Credits";
            _countText.text = "v" + ModInfo.Display;

            var title = NewText("CreditTitle", _body, "How To Fish - Extended", 26, Gold, TextAlignmentOptions.Center);
            Place(title.rectTransform, 0f, 18f, PanelW, 34f);

            // A running y cursor. Each block adds its height, and Section returns the y just below
            // its rule.
            float y = 66f;
            y = Section("Made by", y);
            for (int i = 0; i < Credits.Authors.Length; i++)
            {
                // An author with no note shows the name alone.
                var line = NewText("Author" + i, _body, Credits.Authors[i].Name + (Credits.Authors[i].Note != null ? "   -   " + Credits.Authors[i].Note : ""), 17, TextLight, TextAlignmentOptions.Center);
                Place(line.rectTransform, 0f, y, PanelW, 24f);
                y += 26f;
            }

            y += 14f;
            y = Section("Contributors", y);
            if (!Credits.HasTesters)
            {
                var none = NewText("NoTesters", _body, "The people who broke this before you had to.", 14, TextDim, TextAlignmentOptions.Center);
                Place(none.rectTransform, 0f, y, PanelW, 22f);
                y += 30f;
            }
            else
            {
                // Three columns, eight rows to a page.
                const int perPage = CreditCols * CreditRows;
                // (1160 - 96) / 3, about 354.7 units per column, starting at x 48.
                const float colW = (PanelW - 96f) / CreditCols;
                // Example: 30 testers at 24 per page gives 2 pages.
                int pages = Mathf.Max(1, Mathf.CeilToInt(Credits.Testers.Length / (float)perPage));
                _page = Mathf.Clamp(_page, 0, pages - 1);

                float top = y;
                for (int t = 0; t < perPage; t++)
                {
                    int i = _page * perPage + t;
                    if (i >= Credits.Testers.Length) break;
                    var e = Credits.Testers[i];

                    int col = t % CreditCols, row = t / CreditCols;
                    float x = 48f + col * colW;
                    float rowY = top + row * 34f;
                    var name = NewText("Tester" + i, _body, e.Name, 16, TextLight, TextAlignmentOptions.Top);
                    Place(name.rectTransform, x, rowY, colW - 12f, 20f);
                    if (e.Note != null)
                    {
                        var note = NewText("TesterNote" + i, _body, e.Note, 12, TextDim, TextAlignmentOptions.Top);
                        Place(note.rectTransform, x, rowY + 17f, colW - 12f, 16f);
                    }
                }
                // Counts the rows used on this page so the next block starts below them. Example:
                // 30 testers on page 1 leaves 6 names, which is 2 rows, so y = top + 68 + 8.
                int rows = Mathf.CeilToInt(Mathf.Min(perPage, Credits.Testers.Length - _page * perPage) / (float)CreditCols);
                y = top + rows * 34f + 8f;
                if (pages > 1)
                {
                    DrawPager(48f, y, PanelW - 96f, pages);
                    // The pager's 30-unit height plus an 8-unit gap.
                    y += 38f;
                }
            }

            y += 10f;
            y = Section("Thanks", y);
            for (int i = 0; i < Credits.Thanks.Length; i++)
            {
                var line = NewText("Thanks" + i, _body, Credits.Thanks[i], 14, TextDim, TextAlignmentOptions.Center);
                Place(line.rectTransform, 0f, y, PanelW, 20f);
                y += 22f;
            }
        }

        /// <summary>A gold heading and a rule, returning the y for whatever comes next.</summary>
        float Section(string label, float y)
        {
            // The heading is 22 high, with a 280-wide centred rule at y + 24. The returned y + 34
            // leaves 10 units below the rule.
            var h = NewText("Head_" + label, _body, label, 15, Gold, TextAlignmentOptions.Center);
            Place(h.rectTransform, 0f, y, PanelW, 22f);
            var rule = NewImage("Rule_" + label, _body, new Color(0.22f, 0.26f, 0.32f, 1f));
            Place(rule.rectTransform, PanelW * 0.5f - 140f, y + 24f, 280f, 1f);
            return y + 34f;
        }

        /// <summary>Parse the tier's "#RRGGBB" colour into a Unity Color. Light text when there is none.</summary>
        static Color TierColor(int tier)
        {
            try
            {
                // Tier 0 (ordinary) and any tier past the list use light text. Tiers is indexed
                // from tier 1, as in DrawTrophies.
                if (tier <= 0 || tier > Variants.Tiers.Length) return TextLight;
                string hex = Variants.Tiers[tier - 1].Color;
                if (string.IsNullOrEmpty(hex) || hex.Length < 7 || hex[0] != '#') return TextLight;
                // Two hex digits per channel, scaled to the range 0 to 1. Example: "#FF8000" gives
                // 255, 128 and 0, that is 1.0, about 0.502 and 0. A bad digit throws, and the
                // catch returns light text.
                int r = Convert.ToInt32(hex.Substring(1, 2), 16);
                int g = Convert.ToInt32(hex.Substring(3, 2), 16);
                int b = Convert.ToInt32(hex.Substring(5, 2), 16);
                return new Color(r / 255f, g / 255f, b / 255f, 1f);
            }
            catch { return TextLight; }
        }

        // ----------------------------------------------------------------
        // Actions. Locally these ARE the inventory calls; a client's go to the host,
        // and the redraw comes when the host's answer arrives.
        // ----------------------------------------------------------------

        void DoDeposit(int slot)
        {
            // A client sends the pocket index as it is and does not redraw. PollRemote redraws
            // when the host's updated page changes the stamp.
            if (!Net.IsServer)
            {
                var player = Player.LocalPlayer;
                if (player == null) { Say("No player.", true); return; }
                Net.SendStorageDeposit(player, slot);
                Say("Asking the host...", false);
                return;
            }

            string reason;
            // Say runs before Refresh so the message is still inside its four seconds when the
            // footer is redrawn.
            if (Backpack.Deposit(Inventory(), slot, out reason)) Say("Stored.", false);
            else Say(reason, true);
            Refresh();
        }

        void DoDepositAll()
        {
            if (!Net.IsServer)
            {
                var inv = Inventory();
                var player = Player.LocalPlayer;
                if (player == null) { Say("No player.", true); return; }

                int asked = 0;
                int count = Backpack.HotbarSlots(inv);
                // The client asks slot by slot and leaves out the item in hand, compared by
                // reference with SyncedCurItem.
                Item kept = null;
                try { kept = inv != null ? inv.SyncedCurItem : null; } catch { }
                for (int s = 0; s < count; s++)
                {
                    var it = Backpack.HotbarItem(inv, s);
                    if (it == null) continue;
                    if (kept != null && it == kept) continue;
                    Net.SendStorageDeposit(player, s);
                    asked++;
                }
                // Sending nothing counts as a warning; otherwise the message reports how many
                // requests went out.
                Say(asked > 0 ? "Asking the host to stow " + asked + "..." : "Nothing to stow.", asked == 0);
                return;
            }

            string reason;
            // The host moves as many items as it can. A non-empty reason with moved > 0 means it
            // stopped partway, and that message shows as a warning.
            int moved = Backpack.DepositAll(Inventory(), out reason);
            if (moved > 0) Say("Stored " + moved + " item" + (moved == 1 ? "" : "s")
                + (reason.Length > 0 ? " - then stopped: " + reason : "."), reason.Length > 0);
            else Say(reason, true);
            Refresh();
        }

        void DoWithdraw(int index)
        {
            if (!Net.IsServer)
            {
                var player = Player.LocalPlayer;
                if (player == null) { Say("No player.", true); return; }
                // Sends the absolute storage position from DrawStorage, which the host resolves
                // against its full list.
                Net.SendStorageWithdraw(player, index);
                Say("Asking the host...", false);
                return;
            }

            string reason;
            // On the host the withdraw runs at once, and the footer message is set before the
            // redraw so it survives it.
            if (Backpack.Withdraw(Inventory(), index, out reason)) Say("Taken out.", false);
            else Say(reason, true);
            Refresh();
        }
    }
}
