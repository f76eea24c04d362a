/*
 * Runs an in-game settings screen for the static fields of Cfg. Each Row names one field, and
 * ResolveFields looks it up once by reflection; a row whose field is not found is skipped when
 * drawn. Bootstrap creates one persistent host object. Open loads the config, builds the canvas on
 * first use, snapshots every resolved field into _opening and shows the panel. Every click goes
 * through UiKit.Hotspots: a handler changes a field directly, sets _dirty and calls Refresh, which
 * destroys and redraws the whole body. Save calls Cfg.Write and takes a new snapshot, while Revert
 * and a dirty Close copy the snapshot back into the fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace HtfExpanded
{
    // ---------------------------------------------------------------------
    // In-game settings panel.
    //
    // Every setting lives in Cfg as a static, so this reads and writes them
    // through reflection.  A row whose field no longer exists is hidden rather
    // than erroring.
    // ---------------------------------------------------------------------
    public class ConfigPanel : MonoBehaviour
    {
        /// <summary>
        /// The single host component; Bootstrap fills it and returns early once it is non-null, so
        /// a second host is never made.
        /// </summary>
        static ConfigPanel _instance;
        /// <summary>
        /// Public read-only flag for other code. It is set only by Open and Close, and Update does
        /// nothing while it is false.
        /// </summary>
        public static bool IsOpen { get; private set; }

        // ---------------------------------------------------------------
        // What the tabs contain.
        // ---------------------------------------------------------------
        static readonly Group[] Groups = new Group[]
        {
            new Group("Features", new Row[]
            {
                new Row("EnableVariants",        "Fish size variants",         "Plump through Mythic. Off returns every catch to its vanilla name and value."),
                new Row("EnableLuckShop",        "Lucky Charm stands",         "The luck stands on each island, and the luck system behind them."),
                new Row("EnableAscension",       "Ascension (New Game+)",      "Unlocks after the game is finished. Off hides the stand entirely."),
                new Row("EnableBackpack",        "Storage panel",              "The mod's own inventory window, opened in game with the storage key."),
                new Row("EnableCatchStats",      "Catch trophies",             "Records every fish you land and pops a toast on a new record."),
                new Row("EnableFishScaling",     "Fish drawn to size",         "Draws a fish at a size matching its weight, instead of one size for all."),
                new Row("EnableExtraHooks",      "Extra hooks",                "More than one fish on the line at a time. Still being tuned."),
                new Row("PreventMoneyOverflow",  "Money overflow guard",       "Stops a very large catch wrapping the game's 32-bit money counter."),
                new Row("EnableCustomStandModels","Custom stand models",       "The mod's own kiosk model. Off falls back to a plain marker."),
                new Row("HighlightModStands",    "Outline mod stands",         "Keeps the mod's stands permanently outlined so they can be found."),
                new Row("EnableDebugMenu",       "Debug menu",                 "Developer overlay. Off unless you have been asked to turn it on."),
            }),

            new Group("Fish size", new Row[]
            {
                new Row("FishScaleExponent",     "Size exponent",              "size = weight ^ this. 0.33 is physically honest; higher exaggerates it.", 0f, 1f, 0.01f),
                new Row("FishScaleMin",          "Smallest draw size",         "A runt never draws smaller than this.", 0.05f, 1f, 0.05f),
                new Row("FishScaleMax",          "Largest draw size",          "A safety rail. Nothing in the variant table reaches it.", 1f, 10f, 0.25f),
                new Row("ScaleBossFish",         "Scale bosses too",           "Only does anything with 'Variants from bosses' on as well."),
                new Row("VariantChanceMulti",    "Variant chance",             "Multiplies the odds of rolling any variant at all.", 0.1f, 10f, 0.1f),
                new Row("VariantsFromBirds",     "Variants from birds",        "Whether a fish taken from a bird can be a variant."),
                new Row("VariantsFromDynamite",  "Variants from dynamite",     "Off by default: a blast catches many fish at once."),
                new Row("VariantsFromBosses",    "Variants from bosses",       "Rolls a weight for bosses, which the game otherwise pins to 1.0."),
                new Row("UseColors",             "Colour variant names",       "Tints the variant prefix in the catch readout."),
            }),

            new Group("Fish mutations", new Row[]
            {
                new Row("EnableMutations", "Fish mutations", "A second trait alongside size variants - Ironscale, Venomous, Feral and seven more. Off returns every catch to plain names/values for this axis."),
                new Row("MutationChanceBase","Mutation chance","Base chance any given fish carries a mutation, before luck scales it up.", 0f, 1f, 0.01f),
            }),

            new Group("Pickups", new Row[]
            {
                new Row("EnablePickups",     "Pickups", "Novelty catches - Lucky Coin, Mutation Catalyst and three flavour items - that can turn up instead of a fish. A catch is a pickup or a mutation, never both."),
                new Row("PickupChanceBase",  "Pickup chance", "Base chance any given catch is a pickup, before luck scales it up. Kept well below the mutation chance.", 0f, 1f, 0.01f),
                new Row("EnablePickupModels","Pickup custom models", "Show each pickup's own model instead of the donor fish. Cosmetic only - off still keeps the name, worth and effect."),
            }),

            new Group("Health bars", new Row[]
            {
                new Row("EnableFishHealthBars",     "Show health bars", "Draws a bar above each fish that drains as it is fought."),
                new Row("FishHealthBarWidth",       "Bar width",        "How wide the bar is, in world units.", 0.5f, 4f, 0.1f),
                new Row("FishHealthBarThickness",   "Bar thickness",    "How tall the bar is, in world units.", 0.05f, 0.6f, 0.01f),
                new Row("FishHealthBarLift",        "Height above fish","The gap between the top of a fish and the bar.", 0f, 1.5f, 0.05f),
                new Row("FishHealthBarOpacity",     "Opacity",          "Overall transparency, 0.2 to 1.", 0.2f, 1f, 0.05f),
                new Row("FishHealthBarOnlyWhenDamaged","Only when damaged","Hide the bar until the fish takes damage."),
            }),

            new Group("Luck", new Row[]
            {
                new Row("LuckBaseCost",           "First luck level cost",   "What level 1 costs. Every level after grows from this.", 10f, 100000f, 25f),
                new Row("LuckCostGrowth",         "Luck cost growth",        "Per-level multiplier on the price.", 1.01f, 2f, 0.01f),
                new Row("LuckMaxLevel",           "Luck level cap",          "How far the luck ladder goes.", 5f, 250f, 5f),
                new Row("OrdinaryChanceAtMaxLuck","Ordinary at max luck",    "Share of catches still plain once luck is maxed.", 0.01f, 1f, 0.01f),
                new Row("LuckBaseWeightBonus",    "Luck weight bonus",       "How much luck pushes the weight roll upward.", 0f, 0.2f, 0.01f),
            }),

            // The repeating ascension ladder.
            new Group("Ascension", new Row[]
            {
                new Row("AscensionBaseCost",     "First ascension cost",   "Price of tier 1.", 100f, 1e8f, 5000f),
                new Row("AscensionCostGrowth",   "Ascension cost growth",  "Per-tier multiplier on the price.", 1.05f, 5f, 0.05f),
                new Row("AscensionHpGrowth",     "Creature health growth", "Per-tier multiplier on how hard things hit back.", 1f, 5f, 0.05f),
                new Row("AscensionValueGrowth",  "Fish value growth",      "Per-tier multiplier on what a catch is worth.", 1f, 5f, 0.05f),
                new Row("AscensionMaxLevel",     "Ascension tier cap",     "How many tiers the loop runs for.", 1f, 100f, 1f),
                new Row("AscensionLuckBonus",    "Free luck per tier",     "Luck levels granted on each ascension.", 0f, 50f, 1f),
                new Row("EnableAscensionSlots",  "Pockets per tier",       "Whether ascension grows your hotbar. It stops at nine either way."),
            }),

            new Group("Storage and upgrades", new Row[]
            {
                new Row("BackpackSlots",            "Storage slots",           "How much the storage panel holds before ascension.", 5f, 300f, 5f),
                new Row("BackpackSlotsPerAscension","Slots per tier",          "Extra storage each ascension tier adds.", 0f, 50f, 1f),
                new Row("ExtraGunTiers",            "Extra gun tiers",         "-1 means as many as the game can address.", -1f, 250f, 1f),
                new Row("ExtraMeleeTiers",          "Extra melee tiers",       "-1 means as many as the game can address.", -1f, 250f, 1f),
                new Row("GunDamageGrowth",          "Gun damage growth",       "Upper bound on the per-tier damage rate.", 1f, 3f, 0.01f),
                new Row("GunCostGrowth",            "Gun cost growth",         "Upper bound on the per-tier price rate.", 1.01f, 3f, 0.01f),
                new Row("UnlockShopCap",            "Unlock the shop cap",     "Lets the shop sell past its original top tier."),
                new Row("HookCount",                "Hooks on the line",       "How many fish can be on the line at once.", 1f, 5f, 1f),
                new Row("HookSpread",               "Hook spacing",            "How far apart extra fish sit. 0 stacks them.", 0f, 2f, 0.02f),
            }),
        };

        /// <summary>
        /// Panel size in canvas units. With the scaler's 1920x1080 reference, 1180x720 leaves a
        /// margin of shade on every side.
        /// </summary>
        const float PanelW   = 1180f;
        const float PanelH   = 720f;
        /// <summary>
        /// The body area is PanelH - HeaderH - FooterH = 720 - 58 - 56 = 606 units tall.
        /// </summary>
        const float HeaderH  =  58f;
        const float FooterH  =  56f;
        const float RowH     =  46f;
        /// <summary>
        /// Eleven rows fit exactly: the last row starts at 62 + 10 * 46 = 522 and its 40-unit
        /// background ends at 562, where DrawButtons places the button row.
        /// </summary>
        const int   RowsPerPage = 11;

        /// <summary>
        /// _canvas, _root and _body are created once by Build. A null _canvas after Build makes
        /// Open return without showing anything.
        /// </summary>
        Canvas       _canvas;
        RectTransform _root;
        RectTransform _body;

        TextMeshProUGUI _titleText;
        TextMeshProUGUI _footerText;

        /// <summary>
        /// Refilled by DrawTabs on every Refresh and emptied by ClearBody.
        /// </summary>
        readonly List<Image> _tabBgs = new List<Image>();

        /// <summary>
        /// Holds the clickable areas for the current drawing only. ClearBody empties it so that
        /// closures over destroyed images never fire.
        /// </summary>
        readonly UiKit.Hotspots _hotspots = new UiKit.Hotspots();

        // What each setting was when the panel opened, so "discard" can put
        // them back.
        readonly Dictionary<string, object> _opening = new Dictionary<string, object>();

        /// <summary>
        /// The selected tab and the page within it. Open resets both to 0, and a tab click resets
        /// _page.
        /// </summary>
        int _tab;
        int _page;
        bool _built;
        /// <summary>
        /// True once any value has changed since the last snapshot. It drives the footer text, the
        /// Save highlight and whether Close reverts.
        /// </summary>
        bool _dirty;
        /// <summary>
        /// Unscaled time at which a Say message expires; 0 means no message is pending.
        /// </summary>
        float _messageUntil;

        /// <summary>
        /// Static, so the reflection lookup runs once per process even if the host object were
        /// recreated.
        /// </summary>
        static bool _resolved;

        /// <summary>
        /// Exceptions are logged rather than thrown, so a failure here leaves _instance null and
        /// OpenPanel then does nothing.
        /// </summary>
        public static void Bootstrap()
        {
            try
            {
                if (_instance != null) return;
                GameObject go = new GameObject("HTFX_ConfigPanel");
                // Keeps the panel alive across scene loads; the canvas built later is parented
                // under this object.
                DontDestroyOnLoad(go);
                // In Unity, AddComponent on an active object runs Awake immediately, so
                // ResolveFields has run before OpenPanel calls Open.
                _instance = go.AddComponent<ConfigPanel>();
                Log.Info("config panel ready; the button is on the main menu");
            }
            catch (Exception ex) { Log.Ex("ConfigPanel.Bootstrap", ex); }
        }

        public static void OpenPanel()
        {
            try
            {
                // Calling Bootstrap first lets the panel be opened even if nothing created it
                // earlier.
                Bootstrap();
                if (_instance != null) _instance.Open();
            }
            catch (Exception ex) { Log.Ex("ConfigPanel.OpenPanel", ex); }
        }

        void Awake()
        {
            try { ResolveFields(); }
            catch (Exception ex) { Log.Ex("ConfigPanel.Awake", ex); }
        }

        /// <summary>
        /// Each row's Field is set to the matching public static field of Cfg, or left null when
        /// none exists. DrawRow skips null fields and Open, Revert and Save ignore them.
        /// </summary>
        static void ResolveFields()
        {
            if (_resolved) return;
            // The flag is set before the loop, so a throw partway through is not retried on a
            // later call.
            _resolved = true;
            int missing = 0;
            foreach (Group g in Groups)
            {
                foreach (Row r in g.Rows)
                {
                    r.Field = typeof(Cfg).GetField(r.Name,
                        BindingFlags.Public | BindingFlags.Static);
                    if (r.Field == null)
                    {
                        missing++;
                        Log.Warn("config panel: setting '" + r.Name +
                            "' is listed in the panel but no longer exists, so its row is hidden");
                    }
                }
            }
            // The success line is logged only when every row resolved; otherwise each missing name
            // has already been warned about.
            if (missing == 0) Log.Info("config panel: all " + CountRows() + " settings resolved");
        }

        static int CountRows()
        {
            int n = 0;
            foreach (Group g in Groups) n += g.Rows.Length;
            return n;
        }

        /// <summary>
        /// Runs every frame but returns at once while closed. It forwards hover and click to the
        /// hotspots and restores the normal footer once a message expires.
        /// </summary>
        void Update()
        {
            try
            {
                if (!IsOpen) return;
                _hotspots.Hover();
                if (UiKit.MouseClicked()) _hotspots.Click();
                // Uses unscaledTime to match Say, so the message still times out when the game's
                // time scale is 0.
                if (_messageUntil > 0f && Time.unscaledTime > _messageUntil)
                {
                    _messageUntil = 0f;
                    Footer();
                }
            }
            catch (Exception ex) { Log.Ex("ConfigPanel.Update", ex); }
        }

        void Open()
        {
            try
            {
                // Loads the config before the snapshot, so _opening holds the loaded values.
                Cfg.EnsureLoaded();
                if (!_built) { Build(); _built = true; }
                if (_canvas == null) return;

                _opening.Clear();
                // The snapshot is keyed by field name, so Revert can restore each row
                // independently.
                foreach (Group g in Groups)
                    foreach (Row r in g.Rows)
                        if (r.Field != null) _opening[r.Name] = r.Field.GetValue(null);

                IsOpen = true;
                _dirty = false;
                _tab = 0;
                _page = 0;
                // Clearing the timer keeps a message left over from the last session from ending
                // early and overwriting the footer.
                _messageUntil = 0f;

                _canvas.gameObject.SetActive(true);
                Refresh();
            }
            catch (Exception ex) { Log.Ex("ConfigPanel.Open", ex); }
        }

        /// <summary>
        /// Only hides the canvas. Discarding unsaved changes is done by the Close button's handler
        /// before it calls this.
        /// </summary>
        void Close()
        {
            try
            {
                IsOpen = false;
                if (_canvas != null) _canvas.gameObject.SetActive(false);
            }
            catch (Exception ex) { Log.Ex("ConfigPanel.Close", ex); }
        }

        /// <summary>
        /// Restores only fields present in _opening, which holds the values from Open or from the
        /// last successful Save. It does not call Cfg.Write or redraw; callers call Refresh
        /// themselves.
        /// </summary>
        void Revert()
        {
            foreach (Group g in Groups)
                foreach (Row r in g.Rows)
                    if (r.Field != null && _opening.TryGetValue(r.Name, out object v))
                        r.Field.SetValue(null, v);
            _dirty = false;
        }

        /// <summary>
        /// If Cfg.Write throws, the snapshot and _dirty are left as they were, so the edits stay
        /// unsaved and Revert still goes back to the previous snapshot.
        /// </summary>
        void Save()
        {
            try
            {
                Cfg.Write();
                // Re-snapshotting makes the saved values the new baseline, so a later Revert or
                // dirty Close returns to them rather than to the values at opening.
                _opening.Clear();
                foreach (Group g in Groups)
                    foreach (Row r in g.Rows)
                        if (r.Field != null) _opening[r.Name] = r.Field.GetValue(null);
                _dirty = false;
                // No Refresh follows, so the Save button keeps its highlighted look until the next
                // redraw.
                Say("Saved. These apply to the next game you load.", false);
                Log.Info("config panel: settings saved to " + Cfg.Path);
            }
            catch (Exception ex) { Log.Ex("ConfigPanel.Save", ex); Say("Could not write the config file - see the log.", true); }
        }

        /// <summary>
        /// Shows a message for 5 seconds, after which Update calls Footer. Refresh also calls
        /// Footer, so a handler that redraws must call Say after Refresh or the message is
        /// overwritten at once.
        /// </summary>
        void Say(string text, bool warn)
        {
            _messageUntil = Time.unscaledTime + 5f;
            if (_footerText != null)
            {
                _footerText.text = text;
                _footerText.color = warn ? UiKit.Warn : UiKit.Good;
            }
        }

        /// <summary>
        /// Chooses between two standing messages by _dirty: gold when there are unsaved edits, dim
        /// otherwise.
        /// </summary>
        void Footer()
        {
            if (_footerText == null) return;
            _footerText.text = _dirty
                ? "Unsaved changes. Save writes them to the config file; they take effect in the next game you load."
                : "Changes apply to the next game you load. The config file is in AppData if you would rather edit it there.";
            _footerText.color = _dirty ? UiKit.Gold : UiKit.TextDim;
        }

        /// <summary>
        /// Called once from Open. It creates the overlay canvas, a full-screen shade, the centred
        /// panel, its header, the empty body and the footer, then leaves the canvas inactive until
        /// Open shows it.
        /// </summary>
        void Build()
        {
            GameObject go = new GameObject("HTFX_ConfigCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            DontDestroyOnLoad(go);
            go.transform.SetParent(transform, false);

            _canvas = go.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases with a lower order.
            _canvas.sortingOrder = 5200;

            CanvasScaler scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // 0.5 blends width-based and height-based scaling equally when the screen's aspect
            // ratio differs from 16:9.
            scaler.matchWidthOrHeight = 0.5f;

            Image shade = UiKit.NewImage("Shade", go.transform, UiKit.Shade);
            // The shade is stretched over the whole screen behind the panel.
            UiKit.Stretch(shade.rectTransform);

            Image panel = UiKit.NewImage("Panel", go.transform, UiKit.PanelBg);
            _root = panel.rectTransform;
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 0.5f);
            _root.anchoredPosition = Vector2.zero;
            _root.sizeDelta = new Vector2(PanelW, PanelH);

            Image header = UiKit.NewImage("Header", _root, UiKit.HeaderBg);
            UiKit.Place(header.rectTransform, 0f, 0f, PanelW, HeaderH);
            _titleText = UiKit.NewText("Title", header.rectTransform, "How To Fish - Extended", 22, UiKit.Gold, TextAlignmentOptions.Left);
            UiKit.Place(_titleText.rectTransform, 20f, 14f, 420f, 32f);

            _body = UiKit.NewRect("Body", _root);
            // The y offset grows down the panel: the header sits at 0, the body starts at HeaderH
            // (58) and the footer text at 720 - 56 + 8 = 672.
            UiKit.Place(_body, 0f, HeaderH, PanelW, PanelH - HeaderH - FooterH);

            _footerText = UiKit.NewText("Footer", _root, "", 14, UiKit.TextDim, TextAlignmentOptions.Left);
            UiKit.Place(_footerText.rectTransform, 20f, PanelH - FooterH + 8f, 860f, 40f);

            go.SetActive(false);
        }

        /// <summary>
        /// Children are destroyed from the last index back. Destroy takes effect at the end of the
        /// frame, so the old objects linger until then but are no longer reachable through the
        /// hotspots.
        /// </summary>
        void ClearBody()
        {
            _hotspots.Clear();
            _tabBgs.Clear();
            if (_body == null) return;
            for (int i = _body.childCount - 1; i >= 0; i--)
                Destroy(_body.GetChild(i).gameObject);
        }

        /// <summary>
        /// Redraws the whole body from the current fields on every change, so nothing on screen
        /// holds its own copy of a value.
        /// </summary>
        void Refresh()
        {
            try
            {
                if (!_built || _canvas == null) return;
                ClearBody();

                _titleText.text = "How To Fish - Extended  " + ModInfo.Display + "   -   Settings";

                DrawTabs();
                DrawRows();
                // The preview is chosen by an exact title match, so it appears only while the
                // "Health bars" group is the selected tab.
                if (Groups[_tab].Title == "Health bars") DrawHealthBarPreview();
                DrawButtons();
                Footer();
            }
            catch (Exception ex) { Log.Ex("ConfigPanel.Refresh", ex); }
        }

        /// <summary>
        /// With the current 8 groups each tab is min(190, 1140 / 8 - 8) = 134.5 wide at a pitch of
        /// 142.5, so the last tab ends at 20 + 7 * 142.5 + 134.5 = 1152, inside the 1160 right
        /// margin.
        /// </summary>
        void DrawTabs()
        {
            float x = 20f;
            for (int i = 0; i < Groups.Length; i++)
            {
                // The copy is needed because every lambda made in a for loop shares the one loop
                // variable i, and without it every tab would select the value i has after the
                // loop.
                int t = i;
                Image b = UiKit.NewImage("Tab" + i, _body, i == _tab ? UiKit.TabOn : UiKit.TabOff);
                float w = Mathf.Min(190f, (PanelW - 40f) / Groups.Length - 8f);
                UiKit.Place(b.rectTransform, x, 10f, w, 36f);
                var t_ = UiKit.NewText("TabText" + i, b.rectTransform, Groups[i].Title, 15, i == _tab ? UiKit.Gold : UiKit.TextLight, TextAlignmentOptions.Center);
                UiKit.Stretch(t_.rectTransform);
                _hotspots.Add(b, () => { _tab = t; _page = 0; Refresh(); });
                _tabBgs.Add(b);
                x += w + 8f;
            }
        }

        /// <summary>
        /// Draws one page of the current tab's rows, 46 units apart from y = 62, just below the
        /// tabs, which end at 46.
        /// </summary>
        void DrawRows()
        {
            Row[] rows = Groups[_tab].Rows;

            // The page count is at least 1. With the current groups no tab has more than 11 rows,
            // so the pager is never drawn.
            int pages = Mathf.Max(1, Mathf.CeilToInt(rows.Length / (float)RowsPerPage));
            // Clamping keeps a stale page index in range if the tab has fewer pages.
            _page = Mathf.Clamp(_page, 0, pages - 1);

            float y = 62f;
            for (int i = _page * RowsPerPage; i < rows.Length && i < (_page + 1) * RowsPerPage; i++)
            {
                // DrawRow returns early for an unresolved field, but y still advances, so that
                // row's slot stays blank.
                DrawRow(rows[i], y);
                y += RowH;
            }

            if (pages > 1) DrawPager(y + 6f, pages);
        }

        // -----------------------------------------------------------------
        // Live preview of the health bar as its sizing values are tuned,
        // scaled up into a large static display.
        // -----------------------------------------------------------------
        void DrawHealthBarPreview()
        {
            // The preview goes below all of the tab's rows: with 6 rows, top = 62 + 6 * 46 + 8 =
            // 346, and its 200-unit height ends at 546, above the buttons at 562.
            float top = 62f + Groups[_tab].Rows.Length * RowH + 8f;
            Image backing = UiKit.NewImage("HpPreview", _body, UiKit.CellEmpty);
            UiKit.Place(backing.rectTransform, 20f, top, PanelW - 40f, 200f);
            TextMeshProUGUI cap = UiKit.NewText("HpPreviewTitle", backing.rectTransform,
                "Preview - the bar floats above the fish", 13, UiKit.TextDim, TextAlignmentOptions.Left);
            UiKit.Place(cap.rectTransform, 14f, 8f, PanelW - 68f, 20f);

            float standW = 220f, standH = 62f;
            float standX = (PanelW - 40f) / 2f - standW / 2f;
            float standY = 100f;
            Image stand = UiKit.NewImage("HpFish", backing.rectTransform,
                new Color(0.24f, 0.31f, 0.40f, 1f));
            UiKit.Place(stand.rectTransform, standX, standY, standW, standH);

            // World units are drawn at 100 canvas units each. For example, width 1.0, thickness
            // 0.1 and lift 0.2 give a bar 100 by 10 that sits 20 above the block.
            float barW = Mathf.Clamp(Cfg.FishHealthBarWidth * 100f, 12f, PanelW - 80f);
            float barH = Mathf.Clamp(Cfg.FishHealthBarThickness * 100f, 3f, 48f);
            float lift = Mathf.Clamp(Cfg.FishHealthBarLift * 100f, 0f, 60f);
            float opacity = Cfg.FishHealthBarOpacity;
            float barX = standX + (standW - barW) / 2f;
            // Tracing that example: barX = 460 + (220 - 100) / 2 = 520 and barY = max(34, 100 - 20
            // - 10) = 70. The 34 floor keeps a large lift from pushing the bar up into the
            // caption.
            float barY = Mathf.Max(34f, standY - lift - barH);

            Image track = UiKit.NewImage("HpTrack", backing.rectTransform,
                new Color(0.03f, 0.05f, 0.06f, 0.85f * opacity));
            UiKit.Place(track.rectTransform, barX, barY, barW, barH);
            Image fill = UiKit.NewImage("HpFill", backing.rectTransform,
                new Color(0.22f, 0.86f, 0.42f, 0.95f * opacity));
            // The fill is always drawn at 62% of the track, as a sample of a partly drained bar.
            UiKit.Place(fill.rectTransform, barX, barY, barW * 0.62f, barH);

            // Shows the raw values beside the drawing, for example opacity 0.75 as "75% opacity".
            TextMeshProUGUI dims = UiKit.NewText("HpDims", backing.rectTransform,
                "width " + Cfg.FishHealthBarWidth.ToString("0.00") +
                "  x  thickness " + Cfg.FishHealthBarThickness.ToString("0.00") +
                "  |  " + Mathf.RoundToInt(opacity * 100f) + "% opacity" +
                (Cfg.FishHealthBarOnlyWhenDamaged ? "  |  hidden until damaged" : ""),
                13, UiKit.TextDim, TextAlignmentOptions.Center);
            UiKit.Place(dims.rectTransform, 14f, 176f, PanelW - 68f, 20f);
        }

        /// <summary>
        /// A row is a 40-unit background with a label and a help line. A bool field gets a toggle,
        /// and any other field type gets a stepper, which Nudge handles as int or float.
        /// </summary>
        void DrawRow(Row r, float y)
        {
            if (r.Field == null) return;

            Image rowBg = UiKit.NewImage("Row_" + r.Name, _body, UiKit.CellEmpty);
            UiKit.Place(rowBg.rectTransform, 20f, y, PanelW - 40f, 40f);

            TextMeshProUGUI lbl = UiKit.NewText("Label", rowBg.rectTransform, r.Label, 16, UiKit.TextLight, TextAlignmentOptions.Left);
            UiKit.Place(lbl.rectTransform, 14f, 3f, 280f, 20f);

            TextMeshProUGUI help = UiKit.NewText("Help", rowBg.rectTransform, r.Help, 12, UiKit.TextDim, TextAlignmentOptions.Left);
            UiKit.Place(help.rectTransform, 14f, 21f, 700f, 18f);

            if (r.Field.FieldType == typeof(bool)) DrawToggle(r, rowBg);
            else DrawStepper(r, rowBg);
        }

        void DrawToggle(Row r, Image rowBg)
        {
            // Reads the field when drawn only to pick the look; the click handler reads it again.
            bool on = (bool)r.Field.GetValue(null);
            Image b = UiKit.NewImage("Toggle", rowBg.rectTransform, on ? UiKit.TabOn : UiKit.TabOff);
            UiKit.Place(b.rectTransform, PanelW - 170f, 5f, 110f, 30f);
            var t = UiKit.NewText("ToggleText", b.rectTransform, on ? "On" : "Off", 15, on ? UiKit.Good : UiKit.TextDim, TextAlignmentOptions.Center);
            UiKit.Stretch(t.rectTransform);
            _hotspots.Add(b, () =>
            {
                // Flips the field's current value rather than the captured on, so the handler
                // stays correct even if the field changed since drawing.
                r.Field.SetValue(null, !(bool)r.Field.GetValue(null));
                _dirty = true; Refresh();
            });
        }

        /// <summary>
        /// Within the 1140-wide row: minus at 890 to 930, the value text at 935 to 1085 and plus at
        /// 1090 to 1130.
        /// </summary>
        void DrawStepper(Row r, Image rowBg)
        {
            float right = PanelW - 40f;

            Image minus = UiKit.NewImage("Minus", rowBg.rectTransform, UiKit.CellBg);
            UiKit.Place(minus.rectTransform, right - 250f, 5f, 40f, 30f);
            var em = UiKit.NewText("MinusText", minus.rectTransform, "-", 20, UiKit.TextLight, TextAlignmentOptions.Center);
            UiKit.Stretch(em.rectTransform);

            TextMeshProUGUI val = UiKit.NewText("Value", rowBg.rectTransform, Format(r), 16, UiKit.Gold, TextAlignmentOptions.Center);
            UiKit.Place(val.rectTransform, right - 205f, 8f, 150f, 24f);

            Image plus = UiKit.NewImage("Plus", rowBg.rectTransform, UiKit.CellBg);
            UiKit.Place(plus.rectTransform, right - 50f, 5f, 40f, 30f);
            var pl = UiKit.NewText("PlusText", plus.rectTransform, "+", 20, UiKit.TextLight, TextAlignmentOptions.Center);
            UiKit.Stretch(pl.rectTransform);

            _hotspots.Add(minus, () => Nudge(r, -1));
            _hotspots.Add(plus, () => Nudge(r, +1));
        }

        /// <summary>
        /// Each handler checks the bounds itself, so clicking Previous on the first page or Next on
        /// the last does nothing and skips the redraw.
        /// </summary>
        void DrawPager(float y, int pages)
        {
            Image prev = UiKit.NewImage("PrevPage", _body, UiKit.CellBg);
            UiKit.Place(prev.rectTransform, 20f, y, 110f, 30f);
            var t = UiKit.NewText("PrevText", prev.rectTransform, "Previous", 14, UiKit.TextLight, TextAlignmentOptions.Center);
            UiKit.Stretch(t.rectTransform);

            TextMeshProUGUI pageText = UiKit.NewText("PageLabel", _body, "Page " + (_page + 1) + " of " + pages, 14, UiKit.TextDim, TextAlignmentOptions.Center);
            UiKit.Place(pageText.rectTransform, 138f, y + 5f, 140f, 22f);

            Image next = UiKit.NewImage("NextPage", _body, UiKit.CellBg);
            UiKit.Place(next.rectTransform, 286f, y, 110f, 30f);
            var n = UiKit.NewText("NextText", next.rectTransform, "Next", 14, UiKit.TextLight, TextAlignmentOptions.Center);
            UiKit.Stretch(n.rectTransform);

            _hotspots.Add(prev, () => { if (_page > 0) { _page--; Refresh(); } });
            _hotspots.Add(next, () => { if (_page < pages - 1) { _page++; Refresh(); } });
        }

        void DrawButtons()
        {
            // 562 in body units, so the 34-unit buttons end at 596, inside the 606-unit body.
            float y = 562f;
            float rightEdge = PanelW - 40f;

            Image close = UiKit.NewImage("Close", _body, UiKit.CellBg);
            UiKit.Place(close.rectTransform, rightEdge - 130f, y, 130f, 34f);
            var cl = UiKit.NewText("CloseText", close.rectTransform, "Close", 15, UiKit.TextLight, TextAlignmentOptions.Center);
            UiKit.Stretch(cl.rectTransform);

            Image revert = UiKit.NewImage("Revert", _body, UiKit.CellBg);
            UiKit.Place(revert.rectTransform, rightEdge - 272f, y, 130f, 34f);
            var rv = UiKit.NewText("RevertText", revert.rectTransform, "Revert", 15, UiKit.TextLight, TextAlignmentOptions.Center);
            UiKit.Stretch(rv.rectTransform);

            // Save is highlighted only while there are unsaved edits, but it can still be clicked
            // when it is not.
            Image save = UiKit.NewImage("Save", _body, _dirty ? UiKit.TabOn : UiKit.CellBg);
            UiKit.Place(save.rectTransform, rightEdge - 414f, y, 130f, 34f);
            var sv = UiKit.NewText("SaveText", save.rectTransform, "Save", 15, _dirty ? UiKit.Gold : UiKit.TextDim, TextAlignmentOptions.Center);
            UiKit.Stretch(sv.rectTransform);

            _hotspots.Add(save, () => Save());
            // Say comes after Refresh so that the Footer call inside Refresh does not overwrite
            // the message.
            _hotspots.Add(revert, () => { Revert(); Refresh(); Say("Reverted to the values this panel opened with.", false); });
            _hotspots.Add(close, () =>
            {
                // Closing never keeps unsaved edits: a dirty Close restores the snapshot in memory
                // before hiding.
                if (_dirty) { Revert(); Log.Info("config panel: closed with unsaved changes, so they were discarded"); }
                Close();
            });
        }

        /// <summary>
        /// Moves a numeric field one step up or down and keeps it within [Min, Max]. If the field
        /// is neither int nor float, the unboxing cast throws and is logged, and nothing changes.
        /// </summary>
        void Nudge(Row r, int direction)
        {
            try
            {
                // A Step of 0 or less is treated as 1, which also protects the float division
                // below.
                float step = r.Step <= 0f ? 1f : r.Step;
                if (r.Field.FieldType == typeof(int))
                {
                    // Int fields move by the step rounded to at least 1. For example, with Min -1
                    // and step 1, minus from -1 gives -2, which clamps back to -1.
                    int nudged = (int)r.Field.GetValue(null) + direction * Mathf.Max(1, Mathf.RoundToInt(step));
                    nudged = Mathf.Clamp(nudged, Mathf.RoundToInt(r.Min), Mathf.RoundToInt(r.Max));
                    r.Field.SetValue(null, nudged);
                }
                else
                {
                    float nudged = (float)r.Field.GetValue(null) + direction * step;
                    // Snapping to a multiple of step comes before clamping. For a float row with
                    // Min 10 and Step 25: 10 + 25 = 35, 35 / 25 = 1.4 rounds to 1, so plus gives
                    // 25, and minus from 25 gives 0, which clamps back up to 10.
                    nudged = Mathf.Round(nudged / step) * step;
                    nudged = Mathf.Clamp(nudged, r.Min, r.Max);
                    r.Field.SetValue(null, nudged);
                }
                _dirty = true;
                Refresh();
            }
            catch (Exception ex) { Log.Ex("ConfigPanel.Nudge", ex); }
        }

        /// <summary>
        /// Builds the stepper's value text; any exception while reading the field shows "?" instead
        /// of breaking the redraw.
        /// </summary>
        static string Format(Row r)
        {
            try
            {
                object v = r.Field.GetValue(null);
                if (v is int n2)
                {
                    // -1 is "auto" on the extra-tier rows, not a count.
                    if (n2 < 0) return "auto";
                    // Invariant "N0" adds comma thousands separators, for example 100000 shows as
                    // "100,000".
                    return n2.ToString("N0", CultureInfo.InvariantCulture);
                }
                // Shows at most three decimals and drops trailing zeros, for example 0.3333 as
                // "0.333" and 2 as "2".
                if (v is float f) return f.ToString("0.###", CultureInfo.InvariantCulture);
                return v == null ? "" : v.ToString();
            }
            catch { return "?"; }
        }

        /// <summary>
        /// One setting: Name is matched against a Cfg field, and Label and Help are drawn on the
        /// row. Min, Max and Step apply only to steppers, and the defaults 0, 0 and 1 leave bool
        /// rows unaffected.
        /// </summary>
        sealed class Row
        {
            public string Name;
            public string Label;
            public string Help;
            public float Min;
            public float Max;
            public float Step;
            /// <summary>
            /// Filled by ResolveFields; null means the row is hidden and skipped by Open, Revert
            /// and Save.
            /// </summary>
            public FieldInfo Field;

            public Row(string name, string label, string help, float min = 0f, float max = 0f, float step = 1f)
            {
                Name = name;
                Label = label;
                Help = help;
                Min = min;
                Max = max;
                Step = step;
            }
        }

        /// <summary>
        /// One tab. Its Title is both the tab's text and the string Refresh compares to pick the
        /// health-bar preview.
        /// </summary>
        sealed class Group
        {
            public string Title;
            public Row[] Rows;

            public Group(string title, Row[] rows)
            {
                Title = title;
                Rows = rows;
            }
        }
    }
}
