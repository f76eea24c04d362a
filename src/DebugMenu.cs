/*
 * Builds a developer window with Unity's immediate-mode GUI, hosted on one persistent GameObject
 * that Bootstrap creates. Update keeps a smoothed frame rate and watches the toggle key. Toggle
 * switches game input and the cursor lock. OnGUI draws the window, and its tab index picks one of
 * five Draw methods every frame. The Draw methods read live session, player, economy, item and
 * stand state and draw buttons that call the action methods; each action that changes server-owned
 * state first passes RequireHost and reports back through Say, whose notice the window shows for
 * four seconds. The fish tab stores the spawn id of the last held creature in instance state, so
 * the spawn buttons can later create more of that species.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Object;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HtfExpanded
{
    /// <summary>
    /// Developer menu. Toggle with a key (configurable, default F1).
    /// Tabs for inspecting variant rolls, setting luck, spawning weights and checking odds,
    /// so the features can be tested without a session per hypothesis.
    ///
    /// Everything here is meant for the host. Money, luck, ascension and fish weight are
    /// server-owned, so on a client the buttons refuse rather than pretend.
    /// Turn it off with EnableDebugMenu=false.
    /// </summary>
    public class DebugMenu : MonoBehaviour
    {
        /// <summary>
        /// The one live menu; Bootstrap checks it, so calling Bootstrap again never adds a second
        /// component.
        /// </summary>
        private static DebugMenu _instance;

        /// <summary>
        /// Only Toggle flips this; Update uses it to keep the cursor free, and OnGUI draws nothing
        /// while it is false.
        /// </summary>
        private bool _open;
        /// <summary>
        /// GUI.Window returns the rect after dragging and OnGUI stores it back here, so the window
        /// stays where the user left it.
        /// </summary>
        private Rect _rect = new Rect(40f, 40f, 470f, 620f);
        private Vector2 _scroll;
        private int _tab;
        /// <summary>
        /// The order of these labels must match the case numbers in DrawWindow's switch, because
        /// the toolbar returns the index of the clicked label.
        /// </summary>
        private readonly string[] _tabs = { "Stats", "Money & Luck", "Fish", "Weapons", "Stands" };
        /// <summary>
        /// The input fields keep raw strings between frames and are parsed only when a button is
        /// pressed, so half-typed text such as "1." stays editable.
        /// </summary>
        private string _moneyField = "100000";
        private string _luckField = "10";
        private string _weightField = "1.0";
        /// <summary>
        /// Text of the last Say call; DrawWindow shows it only while the time is before
        /// _noticeUntil.
        /// </summary>
        private string _notice = "";
        private float _noticeUntil;
        /// <summary>
        /// Result of the last self-test run, kept so it stays on screen after the frame in which
        /// the button was clicked.
        /// </summary>
        private string _selfTest = "";
        private Key _toggleKey = Key.F1;
        /// <summary>
        /// Contents of the waypoint note field; it is cleared after a waypoint is saved.
        /// </summary>
        private string _spotNote = "";

        /// <summary>
        /// Stays null until a creature with a spawn id is held on the fish tab, and then keeps that
        /// value for the life of this component, even after the fish is dropped.
        /// </summary>
        private byte? _lastFishId;          // an item id that produces our custom fish
        private string _lastFishLabel = "";
        /// <summary>
        /// Exponentially smoothed frames per second, updated in Update and shown on the stats tab.
        /// </summary>
        private float _fps;

        /// <summary>
        /// Config is loaded first because both the enable flag and the key name come from it. The
        /// checks return early when the menu is disabled or already exists, and any exception is
        /// logged instead of being thrown to the caller.
        /// </summary>
        public static void Bootstrap()
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnableDebugMenu) return;
                if (_instance != null) return;

                var go = new GameObject("HTFX_DebugMenu");
                // Keeps the menu object alive across scene loads, so the window and its remembered
                // fish survive travel between scenes.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<DebugMenu>();
                Log.Info("debug menu ready - press " + Cfg.DebugMenuKey + " to open");
            }
            catch (Exception ex) { Log.Ex("DebugMenu.Bootstrap", ex); }
        }

        private void Awake()
        {
            // Enum.TryParse leaves the out value at default when the name does not parse, so F1 is
            // set again explicitly. The match ignores case, so "f2" works the same as "F2".
            if (!Enum.TryParse(Cfg.DebugMenuKey, true, out _toggleKey)) _toggleKey = Key.F1;
        }

        // ---------------------------------------------------------------- plumbing

        private void Say(string msg)
        {
            // Unscaled time is used, so the four-second notice still expires while the game's time
            // scale is paused or slowed.
            _notice = msg;
            _noticeUntil = Time.unscaledTime + 4f;
            Log.Info("debug menu: " + msg);
        }

        private void Update()
        {
            try
            {
                // Each frame moves 10% of the way toward the current rate, so a steady 60 fps
                // settles near 60 over a few dozen frames. The Max guard caps the instant rate at
                // 10000 when a frame reports zero delta.
                _fps = Mathf.Lerp(_fps, 1f / Mathf.Max(Time.unscaledDeltaTime, 0.0001f), 0.1f);

                var kb = Keyboard.current;
                // Keyboard.current is null when no keyboard is connected, and the menu then simply
                // cannot be toggled.
                if (kb != null && kb[_toggleKey].wasPressedThisFrame) Toggle();

                // The cursor is locked while the game world has focus, and OnGUI cannot be clicked
                // without releasing it. Keep it free for the whole time the menu is showing.
                if (_open)
                {
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
            }
            catch (Exception ex) { Log.Ex("DebugMenu.Update", ex); }
        }

        private void Toggle()
        {
            // The open flag flips first, so the input and cursor handling below acts on the new
            // state.
            _open = !_open;
            try
            {
                var input = GameInfo.Input;
                if (input != null)
                {
                    // Turning off game input while the window is open stops clicks and keys on the
                    // menu from also driving the player.
                    if (_open) input.DeactivateInput();
                    else input.ActivateInput();
                }
            }
            catch (Exception ex) { Log.Ex("DebugMenu.Toggle input", ex); }

            // Closing locks and hides the cursor again; while the window is open, Update keeps
            // releasing it.
            if (!_open)
            {
                // Hand control back to the game.
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        private void OnGUI()
        {
            if (!_open) return;
            try
            {
                // The window id is a fixed constant, so IMGUI can match this window from one frame
                // to the next; DrawWindow fills its contents.
                _rect = GUI.Window(0x4854_4658, _rect, DrawWindow, "How To Fish - Extended   (debug)");
            }
            catch (Exception ex) { Log.Ex("DebugMenu.OnGUI", ex); }
        }

        // ---------------------------------------------------------------- data sources

        private static bool IsHost
        {
            get
            {
                // Any exception while asking FishNet is treated as "not host", so host-only
                // buttons refuse instead of failing.
                try { return InstanceFinder.IsServerStarted; }
                catch { return false; }
            }
        }

        private static Player Me => Player.LocalPlayer;

        /// <summary>
        /// World transform of a player: prefer its Transform property and fall back to the component's.
        /// </summary>
        private static Transform BodyOf(Player p)
        {
            if (p == null) return null;
            // A failure reading the property is swallowed, and the component's own transform is
            // used instead.
            try { if (p.Transform != null) return p.Transform; } catch { }
            return p.transform;
        }

        private static Item Held
        {
            get
            {
                try
                {
                    var p = Me;
                    // Returns null instead of throwing when there is no local player or nothing is
                    // held, so callers only need a null check.
                    return (p != null && p.Holding != null) ? p.Holding.HeldItem : null;
                }
                catch { return null; }
            }
        }

        private bool RequireHost()
        {
            // Every host-only action calls this first; on a client it posts a notice and the
            // action returns without changing anything.
            if (IsHost) return true;
            Say("host only - the server owns these values");
            return false;
        }

        // ---------------------------------------------------------------- window

        private void DrawWindow(int id)
        {
            // The toolbar returns the clicked index, and the switch below draws the matching tab
            // inside one shared scroll view.
            _tab = GUILayout.Toolbar(_tab, _tabs);
            GUILayout.Space(4f);

            _scroll = GUILayout.BeginScrollView(_scroll);
            switch (_tab)
            {
                case 0: DrawStats(); break;
                case 1: DrawMoneyAndLuck(); break;
                case 2: DrawFish(); break;
                case 3: DrawWeapons(); break;
                case 4: DrawStands(); break;
            }
            GUILayout.EndScrollView();

            // The notice stays visible until four seconds after the last Say call, then disappears
            // without being cleared.
            if (!string.IsNullOrEmpty(_notice) && Time.unscaledTime < _noticeUntil)
            {
                GUILayout.Space(2f);
                GUILayout.Label(_notice);
            }
            GUILayout.Label("Press " + _toggleKey + " to close.");
            // Only a strip 20 pixels tall along the top acts as the drag handle; the very wide
            // rect is clipped to the window, so it covers the full title bar.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
        }

        private static void Row(string label, string value)
        {
            GUILayout.BeginHorizontal();
            // The fixed label width lines up the values of every Row call into one column.
            GUILayout.Label(label, GUILayout.Width(170f));
            GUILayout.Label(value);
            GUILayout.EndHorizontal();
        }

        private static void Header(string text)
        {
            GUILayout.Space(6f);
            GUILayout.Label("--- " + text + " ---");
        }

        private void DrawStats()
        {
            Header("session");
            Row("role", IsHost ? "host / server" : "client");
            Row("fps", _fps.ToString("0"));

            // Each data source has its own try, so a source that is not ready hides only its own
            // rows.
            try { Row("world seed", GameInfo.Seed.ToString()); } catch { }
            try
            {
                var save = SaveManager.CurServerSave;
                if (save != null)
                {
                    Row("world", save.Name);
                    Row("island", save.SpawnedIsland + " (max reached " + save.MaxIsland + ")");
                    // Playtime is read as seconds and shown in hours; for example 5400 becomes
                    // "1.50 h".
                    Row("playtime", (save.Playtime / 3600f).ToString("0.00") + " h");
                }
            }
            catch { }

            Header("player");
            var p = Me;
            if (p == null)
            {
                GUILayout.Label("no local player yet");
            }
            else
            {
                try
                {
                    var vitals = p.Vitals;
                    if (vitals != null)
                    {
                        // The vitals are read straight from their synced fields, so the values
                        // match what HealUp writes.
                        Row("health", vitals._syncedHealth.Value.ToString());
                        Row("fullness", vitals._syncedFullness.Value.ToString());
                        Row("poison", vitals._syncedPoison.Value.ToString());
                        Row("fire", vitals._syncedFire.Value.ToString());
                    }
                }
                catch { }
                try
                {
                    var body = BodyOf(p);
                    if (body != null) Row("position", body.position.ToString("0.0"));
                }
                catch { }
            }

            Header("economy");
            try { Row("money", "$" + MoneyManager.Money.ToString("N0")); } catch { }
            // Luck.Level is what was bought; EffectiveLevel adds the ascension bonus.
            Row("luck level", Luck.Level + " / " + Cfg.LuckMaxLevel
                + (Ascension.LuckBonus() > 0
                    ? "  (+" + Ascension.LuckBonus() + " from ascension -> "
                        + Luck.EffectiveLevel + ")"
                    : ""));
            // A negative cost means there is no next level, which is shown as "maxed".
            int cost = Luck.CostForNextLevel();
            Row("next charm", cost < 0 ? "maxed" : "$" + cost.ToString("N0"));
            Row("rare fish chance", Luck.ChanceMultiplier().ToString("0.00") + "x");

            Header("ascension (new game+)");
            Row("unlocked", Ascension.Unlocked ? "yes - game finished" : "no - finish the game first");
            Row("tier", Ascension.Level + " / " + Ascension.MaxLevel);
            Row("creature health", "x" + Ascension.HpMultiplier().ToString("0.##"));
            Row("fish value", "x" + Ascension.ValueMultiplier().ToString("0.##"));
            int aCost = Ascension.CostForNextLevel();
            Row("next tier", aCost < 0 ? "top tier reached" : "$" + aCost.ToString("N0"));
            // The fixed ceiling shown is int.MaxValue.
            Row("wallet", "$" + Money.Current.ToString("N0") + "  (ceiling $2,147,483,647)");

            Header("held item");
            DrawHeldSummary();

            Header("variant odds at effective luck " + Luck.EffectiveLevel);
            Row("bought", Luck.Level + " / " + Cfg.LuckMaxLevel);
            // Marked "(capped)" when bought level plus bonus goes past the maximum; for example 18
            // bought plus 5 with a cap of 20 gives 23, which is over 20.
            Row("from ascension", "+" + Ascension.LuckBonus()
                + (Luck.Level + Ascension.LuckBonus() > Cfg.LuckMaxLevel ? "  (capped)" : ""));
            Row("effective", Luck.EffectiveLevel.ToString());
            // With bought luck already at the cap, any bonus adds nothing, and this line says so.
            if (Luck.Level >= Cfg.LuckMaxLevel && Ascension.LuckBonus() > 0)
                GUILayout.Label("luck is already at the cap, so the ascension bonus has nowhere to go");
            DrawOddsTable();

            Header("mod stands on this island");
            DrawStandLocator();
        }

        // ---------------------------------------------------------------- stands tab

        /// <summary>
        /// Everything you need to place the two stands yourself: go where you want it, face the way
        /// you want it to face, then press the button.
        /// </summary>
        private void DrawStands()
        {
            var me = Me;
            // The island number is read before the null checks, so the spot list below can compare
            // each spot against it.
            int island = Spots.CurrentIsland;

            Header("where you are");
            if (me == null) { GUILayout.Label("no player yet - load into a world first"); return; }

            var body = BodyOf(me);
            if (body == null) { GUILayout.Label("cannot read your position yet"); return; }

            // Position and facing are captured once per frame and reused by the save buttons and
            // the distance labels.
            var pos = body.position;
            // Only the yaw is kept, so a saved stand faces that horizontal direction whatever the
            // camera pitch.
            float yaw = body.eulerAngles.y;
            Row("island", island.ToString());
            Row("position", pos.ToString("0.00"));
            Row("facing", yaw.ToString("0") + " degrees");

            GUILayout.Space(6f);
            Header("save this place");
            GUILayout.Label("Stand where you want it, face the way it should face, then press a button.", GUI.skin.label);

            GUILayout.BeginHorizontal();
            // Both stand buttons use fixed kind names; these two names are the kinds that place a
            // stand, while waypoints get other names.
            if (GUILayout.Button("save as Lucky Charm spot")) Save("luck", pos, yaw);
            if (GUILayout.Button("save as Ascension spot")) Save("ascension", pos, yaw);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("note", GUILayout.Width(40f));
            // The field holds at most 60 characters; a null value is turned into an empty string
            // first.
            _spotNote = GUILayout.TextField(_spotNote ?? "", 60);
            if (GUILayout.Button("save as waypoint", GUILayout.Width(140f)))
            {
                // An empty note saves under the kind "note"; otherwise the text is turned into a
                // slug first.
                Save(string.IsNullOrEmpty(_spotNote) ? "note" : Slug(_spotNote), pos, yaw);
                _spotNote = "";
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("A waypoint is just a note to yourself; only 'luck' and 'ascension' place a stand.");

            GUILayout.Space(6f);
            Header("spots in use");
            var saved = Spots.All;

            // And the ones the mod would use with nothing saved, so you can see what it does out of
            // the box rather than only when a spot is missing.
            var defaults = new List<Spot>();
            // A built-in spot is listed only when the config allows built-in spots and no saved
            // spot exists for the same kind and island, so it shows the spots actually in effect.
            foreach (var d in DefaultSpots.All)
                if (Spots.Saved(d.Kind, d.Island) == null && Cfg.UseBuiltInStandSpots)
                    defaults.Add(d);

            // With nothing saved and no built-in spots in effect, the stands are placed without a
            // spot.
            if (saved.Count == 0 && defaults.Count == 0)
            {
                GUILayout.Label("none - the stands are placed automatically");
            }
            else
            {
                for (int i = 0; i < saved.Count; i++)
                {
                    var s = saved[i];
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(Describe(s, island, pos, "yours"));
                    // After forget, the stands are placed again and the loop stops, because the
                    // saved list has just changed under it. EndHorizontal is still called before
                    // the break, so the layout groups stay balanced.
                    if (GUILayout.Button("forget", GUILayout.Width(70f)))
                    {
                        Spots.Forget(s.Kind, s.Island);
                        Shop.Replace();
                        GUILayout.EndHorizontal();
                        break;
                    }
                    GUILayout.EndHorizontal();
                }

                foreach (var d in defaults)
                    GUILayout.Label(Describe(d, island, pos, "ships with the mod"));
            }

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // Reload reads the spots file again; re-place moves the stands to whatever spots are
            // now in effect.
            if (GUILayout.Button("reload file")) Spots.Reload();
            if (GUILayout.Button("re-place stands now")) Shop.Replace();
            GUILayout.EndHorizontal();

            GUILayout.Label(Spots.Path);

            GUILayout.Space(6f);
            Header("stands on this island");
            DrawStandLocator();
        }

        private static string Describe(Spot sp, int island, Vector3 pos, string source)
        {
            // A distance is shown only for spots on the current island; spots elsewhere show their
            // island number instead.
            string dist = sp.Island == island
                ? Vector3.Distance(pos, sp.Position).ToString("0") + "m away"
                : "island " + sp.Island;
            return sp.Kind + "  -  " + dist + "  " + sp.Position.ToString("0.0") + "   [" + source + "]";
        }

        private static void Save(string kind, Vector3 pos, float yaw)
        {
            // The stands are placed again only when the record call returns true.
            if (Spots.Record(kind, pos, yaw, ""))
                Shop.Replace();
        }

        /// <summary>
        /// Letters and digits are lowercased and every other character becomes a dash, and dashes
        /// are trimmed from the ends. For example "My Spot!" gives "my-spot-" and then "my-spot",
        /// while "!!!" trims to empty and falls back to "note".
        /// </summary>
        private static string Slug(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s.Trim())
                sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-');
            string r = sb.ToString().Trim('-');
            return r.Length == 0 ? "note" : r;
        }

        private void DrawHeldSummary()
        {
            var item = Held;
            if (item == null)
            {
                GUILayout.Label("nothing in hand");
                return;
            }
            try
            {
                Row("name", item.GetName());
                Row("type", item is Creature ? "creature" : "item");
                // The synced random weight is the multiplier that sets the variant tier and the
                // worth.
                float w = item._syncedRandomWeight.Value;
                Row("weight multiplier", w.ToString("0.000") + "x");
                int tier = Variants.TierOf(item);
                // Tier numbers start at 1 and index Tiers at tier - 1; tier 0 means no variant.
                Row("variant", tier == 0 ? "ordinary" : Variants.Tiers[tier - 1].Name + " (tier " + tier + ")");
                Row("base worth", "$" + item.DefaultWorth.ToString("N0"));
                Row("total worth", "$" + item.TotalWorth.ToString("N0"));
            }
            catch (Exception ex) { GUILayout.Label("could not read item: " + ex.Message); }
        }

        private void DrawStandLocator()
        {
            try
            {
                // Inactive objects are included, so stands that are placed but currently disabled
                // are listed too.
                var bits = UnityEngine.Object.FindObjectsByType<LuckPurchasable>(FindObjectsInactive.Include);
                if (bits == null || bits.Length == 0)
                {
                    GUILayout.Label("none placed here yet");
                    if (!Ascension.Unlocked)
                        GUILayout.Label("(Ascension needs the game finished first)");
                    return;
                }

                var me = Me;
                var body = BodyOf(me);
                // When there is no body, distances and directions are skipped below, so the zero
                // fallback is never shown as a distance.
                Vector3 here = body != null ? body.position : Vector3.zero;

                foreach (var b in bits)
                {
                    if (b == null) continue;
                    var p = b.transform.position;
                    // A stand that is also an AscensionPurchasable is labeled Ascension; every
                    // other stand is labeled Lucky Charm.
                    string type = b is AscensionPurchasable ? "Ascension" : "Lucky Charm";
                    string dist = body != null
                        ? Vector3.Distance(here, p).ToString("0") + "m away, " + Compass(p - here)
                            + "   at " + p.ToString("0.0")
                        : p.ToString("0.0");
                    Row(type, dist);
                }

                // The button writes each stand's type and position to the log, so the coordinates
                // can be copied from there.
                if (GUILayout.Button("log stand positions"))
                {
                    foreach (var b in bits)
                        if (b != null)
                            Log.Info((b is AscensionPurchasable ? "Ascension" : "Lucky Charm")
                                + " stand at " + b.transform.position.ToString("0.0"));
                }
            }
            catch (Exception ex) { GUILayout.Label("locator failed: " + ex.Message); }
        }

        private static string Compass(Vector3 delta)
        {
            // Height is dropped so only the horizontal direction counts, and positions within 0.1
            // m are called "right here".
            delta.y = 0f;
            if (delta.sqrMagnitude < 0.01f) return "right here";
            // Atan2(x, z) gives 0 degrees for +z (north) and 90 for +x (east); negative angles are
            // moved into 0 to 360.
            float angle = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
            if (angle < 0f) angle += 360f;
            string[] dirs = { "north", "north-east", "east", "south-east",
                              "south", "south-west", "west", "north-west" };
            // Each sector is 45 degrees wide, centred on its direction. For example 350 degrees
            // gives 7.78, which rounds to 8, and 8 % 8 is 0, so it shows north.
            return dirs[Mathf.RoundToInt(angle / 45f) % 8];
        }

        private void DrawOddsTable()
        {
            try
            {
                // Chances are worked out twice, once for bought luck and once for effective luck,
                // so the table can show the gain from ascension.
                var bought = Rolls.TierChances(Luck.Level);
                var eff = Rolls.TierChances(Luck.EffectiveLevel);

                float bNone = 1f, eNone = 1f;
                // The chance of no variant is whatever the tiers leave over; for example tier
                // chances 0.10 and 0.02 leave 0.88. The effective array is indexed with the bought
                // array's length.
                for (int i = 0; i < bought.Length; i++) { bNone -= bought[i]; eNone -= eff[i]; }

                GUILayout.BeginHorizontal();
                GUILayout.Label("tier", GUILayout.Width(150f));
                GUILayout.Label("bought", GUILayout.Width(80f));
                GUILayout.Label("effective", GUILayout.Width(80f));
                GUILayout.Label("ascension", GUILayout.Width(90f));
                GUILayout.EndHorizontal();

                DrawOddsRow("ordinary fish", bNone, eNone);
                for (int i = 0; i < bought.Length; i++)
                    DrawOddsRow(Variants.Tiers[i].Name, bought[i], eff[i]);
            }
            catch (Exception ex) { GUILayout.Label("odds unavailable: " + ex.Message); }
        }

        private static void DrawOddsRow(string name, float bought, float effective)
        {
            // The gap is shown in percentage points; for example 1% bought and 1.5% effective
            // shows "+0.500 pts".
            float delta = effective - bought;
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(150f));
            GUILayout.Label((bought * 100f).ToString("0.000") + " %", GUILayout.Width(80f));
            GUILayout.Label((effective * 100f).ToString("0.000") + " %", GUILayout.Width(80f));
            GUILayout.Label((delta >= 0f ? "+" : "") + (delta * 100f).ToString("0.000") + " pts", GUILayout.Width(90f));
            GUILayout.EndHorizontal();
        }

        private void DrawMoneyAndLuck()
        {
            Header("money");
            try { GUILayout.Label("current: $" + MoneyManager.Money.ToString("N0")); } catch { }
            // The buttons are still drawn for clients; GiveMoney refuses them through RequireHost.
            if (!IsHost) GUILayout.Label("(host only - you are a client)");

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("+1k")) GiveMoney(1000);
            if (GUILayout.Button("+10k")) GiveMoney(10000);
            if (GUILayout.Button("+100k")) GiveMoney(100000);
            if (GUILayout.Button("+1M")) GiveMoney(1000000);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            _moneyField = GUILayout.TextField(_moneyField, GUILayout.Width(140f));
            // Text that does not parse becomes 0, and GiveMoney ignores 0 without a notice.
            if (GUILayout.Button("add")) GiveMoney(ParseInt(_moneyField, 0));
            // Take sends the parsed amount negated; GiveMoney turns a negative amount into a
            // removal.
            if (GUILayout.Button("take")) GiveMoney(-ParseInt(_moneyField, 0));
            GUILayout.EndHorizontal();

            Header("luck");
            GUILayout.Label("level " + Luck.Level + " / " + Cfg.LuckMaxLevel
                + "   (rare fish " + Luck.ChanceMultiplier().ToString("0.00") + "x)");
            GUILayout.BeginHorizontal();
            // These buttons work from the current level and pass the result to SetLuck unclamped;
            // the notice then shows the level that Luck.Level reports after it is set.
            if (GUILayout.Button("-1")) SetLuck(Luck.Level - 1);
            if (GUILayout.Button("+1")) SetLuck(Luck.Level + 1);
            if (GUILayout.Button("+5")) SetLuck(Luck.Level + 5);
            if (GUILayout.Button("max")) SetLuck(Cfg.LuckMaxLevel);
            if (GUILayout.Button("reset")) SetLuck(0);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            _luckField = GUILayout.TextField(_luckField, GUILayout.Width(140f));
            if (GUILayout.Button("set level")) SetLuck(ParseInt(_luckField, 0));
            GUILayout.EndHorizontal();

            Header("ascension (new game+)");
            GUILayout.Label("tier " + Ascension.Level
                + "   health x" + Ascension.HpMultiplier().ToString("0.##")
                + "   value x" + Ascension.ValueMultiplier().ToString("0.##")
                + "   +" + Ascension.LuckBonus() + " luck");
            if (!Ascension.Unlocked)
                GUILayout.Label("(locked until the game is finished - the stand will not appear)");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("-1")) SetAscension(Ascension.Level - 1);
            if (GUILayout.Button("+1")) SetAscension(Ascension.Level + 1);
            if (GUILayout.Button("reset")) SetAscension(0);
            GUILayout.EndHorizontal();

            Header("vitals");
            if (GUILayout.Button("heal and feed to full")) HealUp();

            Header("hooks");
            // Shows the count from ExtraHooks.HookCount, which is not always the raw HookCount
            // setting.
            GUILayout.Label(Cfg.EnableExtraHooks
                ? "up to " + ExtraHooks.HookCount() + " fish on the line, hung " + Cfg.HookSpread.ToString("0.00") + "m apart"
                : "extra hooks are switched off in the config");
            GUILayout.Label("leave a fish on the line and wait out another catch timer to see it");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("-1 hook")) SetHooks(Cfg.HookCount - 1);
            if (GUILayout.Button("+1 hook")) SetHooks(Cfg.HookCount + 1);
            if (GUILayout.Button("max")) SetHooks(Cfg.MaxHookCount);
            if (GUILayout.Button("reset to 1")) SetHooks(1);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("spread -")) SetSpread(Cfg.HookSpread - 0.10f);
            if (GUILayout.Button("spread +")) SetSpread(Cfg.HookSpread + 0.10f);
            if (GUILayout.Button("stack them")) SetSpread(0f);
            GUILayout.EndHorizontal();
            try
            {
                // The bait is read through the held rod; if any step is missing, the label says no
                // rod is in hand.
                var bait = LocalBait();
                GUILayout.Label(bait == null ? "no rod in hand"
                    : "on the line right now: " + ExtraHooks.FishOn(bait));
            }
            catch { }
        }

        private void SetHooks(int to)
        {
            // The count is clamped to between 1 and the config maximum; for example a "-1 hook"
            // press from 1 asks for 0 and stays at 1.
            Cfg.HookCount = Mathf.Clamp(to, 1, Cfg.MaxHookCount);
            // Asking for more than one hook also switches extra hooks on, so the change is not
            // silently ignored; going back to 1 leaves the switch as it was.
            if (Cfg.HookCount > 1) Cfg.EnableExtraHooks = true;
            Say("hooks: up to " + ExtraHooks.HookCount() + " fish on the line (from the next catch)");
        }

        private void SetSpread(float to)
        {
            // Spread is clamped to 0 to 2 metres, and each button press moves it by 0.10.
            Cfg.HookSpread = Mathf.Clamp(to, 0f, 2f);
            Say("hook spread: " + Cfg.HookSpread.ToString("0.00") + "m (from the next catch)");
        }

        /// <summary>
        /// The bait of the rod you are holding, read through the held item.
        /// </summary>
        private static Bait LocalBait()
        {
            // Walks player, held item, rod and bait, and returns null at the first missing link.
            var player = Player.LocalPlayer;
            if (player == null || player.Holding == null) return null;
            var item = player.Holding.HeldItem;
            if (item == null) return null;
            var rod = item.FishingRod;
            return rod != null ? rod.Bait : null;
        }

        private void DrawFish()
        {
            GUILayout.Label("Set the weight of the creature in your hands to test");
            GUILayout.Label("variant names, values and thresholds instantly.");

            var item = Held;
            // Holding any creature with a spawn id records its species and name, so the spawn
            // buttons can be used after it is dropped.
            if (item is Creature)
            {
                var id = Backpack.SpawnIdOf(item);
                if (id.HasValue)
                {
                    _lastFishId = id;
                    try { _lastFishLabel = item.GetName(); } catch { }
                }
            }

            Header("spawn a fish");
            // The spawn section shows one of three states: client, no species known yet, or ready
            // to spawn.
            if (!IsHost)
            {
                GUILayout.Label("(host only - the server owns spawned items)");
            }
            else if (_lastFishId == null)
            {
                GUILayout.Label("catch or hold any fish once this session, so there is a species to spawn.");
            }
            else
            {
                GUILayout.Label("drops another " + _lastFishLabel + " straight into a free slot.");
                // Ordinary passes a null mutation, which spawns at weight 1.
                if (GUILayout.Button("ordinary  (1.00x)")) SpawnForced(null);
                foreach (var mut in Mutations.All)
                    if (GUILayout.Button(mut.Name)) SpawnForced(mut);

                Header("spawn a pickup");
                GUILayout.Label("drops a " + _lastFishLabel + " weighted to land as this pickup.");
                foreach (var pk in Pickups.All)
                    if (GUILayout.Button(pk.Name)) SpawnForcedPickup(pk);
            }

            Header("held creature");
            if (!(item is Creature))
            {
                GUILayout.Label("hold a fish or creature to force a variant.");
                Header("diagnostics");
                // The self-test is also offered when no creature is held, because it depends only
                // on the current luck.
                if (GUILayout.Button("run 10,000 test rolls at this luck")) _selfTest = Rolls.SelfTest(10000);
                if (!string.IsNullOrEmpty(_selfTest)) GUILayout.Label(_selfTest);
                return;
            }

            DrawHeldSummary();
            // Clients can see the held item's summary, but the buttons that force a weight below
            // are not drawn.
            if (!IsHost)
            {
                GUILayout.Label("(host only - the server owns the weight)");
                return;
            }

            Header("force a variant");
            for (int i = 0; i < Variants.Tiers.Length; i++)
            {
                var v = Variants.Tiers[i];
                // Each tier button sets the midpoint of its weight range; for example a range of
                // 1.50 to 2.00 sets 1.75.
                float mid = (v.MinWeight + v.MaxWeight) * 0.5f;
                if (GUILayout.Button(v.Name + "   (" + v.MinWeight.ToString("0.00") + " - " + v.MaxWeight.ToString("0.00")
                    + "x,  value x" + v.WorthMulti.ToString("0.00") + ")"))
                    SetHeldWeight(mid);
            }
            if (GUILayout.Button("ordinary  (1.00x)")) SetHeldWeight(1f);

            Header("force a mutation");
            foreach (var mut in Mutations.All)
            {
                if (GUILayout.Button(mut.Name))
                {
                    // When no weight can be found for a mutation, the reason is shown and the
                    // weight is left unchanged.
                    if (Mutations.TryFindDebugWeight(mut, out float w, out string why))
                        SetHeldWeight(w);
                    else
                        Say("could not force " + mut.Name + ": " + why);
                }
            }
            if (GUILayout.Button("no mutation")) SetHeldWeight(1f);

            Header("force a pickup");
            foreach (var pk in Pickups.All)
            {
                if (GUILayout.Button(pk.Name))
                {
                    if (Pickups.TryFindDebugWeight(pk, out float w, out string why))
                        SetHeldWeight(w);
                    else
                        Say("could not force " + pk.Name + ": " + why);
                }
            }
            if (GUILayout.Button("no pickup")) SetHeldWeight(1f);

            Header("diagnostics");
            if (GUILayout.Button("run 10,000 test rolls at this luck")) _selfTest = Rolls.SelfTest(10000);
            if (!string.IsNullOrEmpty(_selfTest)) GUILayout.Label(_selfTest);

            Header("exact weight multiplier");
            GUILayout.BeginHorizontal();
            _weightField = GUILayout.TextField(_weightField, GUILayout.Width(140f));
            if (GUILayout.Button("apply")) SetHeldWeight(ParseFloat(_weightField, 1f));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Creates another copy of the fish the player last held and puts it straight
        /// into a spare inventory slot.
        /// </summary>
        private void SpawnForced(Mutation target)
        {
            try
            {
                // Each guard returns after posting a notice, so no object has been created yet
                // when any of them fails.
                if (!RequireHost()) return;

                if (_lastFishId == null)
                {
                    Say("hold a fish once this session first, so I know what species to spawn");
                    return;
                }

                var prefab = GameInfo.GetSpawnable(_lastFishId.Value);
                if (prefab == null)
                {
                    Say("that species is no longer in the game (id " + _lastFishId.Value + ")");
                    return;
                }

                // A null target keeps weight 1, which gives an ordinary fish.
                float weight = 1f;
                if (target != null)
                {
                    // Target the weight that shows the mutation, not the tier boundary.
                    if (!Mutations.TryFindDebugWeight(target, out weight, out string why))
                    {
                        Say("could not spawn a " + target.Name + ": " + why);
                        return;
                    }
                }

                var player = Me;
                if (player == null || player.Inventory == null) { Say("no local player inventory"); return; }
                var inv = player.Inventory;

                // Only hotbar slots are checked; a negative result means none are free.
                int slot = Backpack.FirstFreeHotbarSlot(inv);
                if (slot < 0) { Say("no free inventory slot - drop or store something first"); return; }

                var body = BodyOf(player);
                // Falls back to the world origin when the player's body cannot be read.
                Vector3 at = body != null ? body.position : Vector3.zero;

                // Make an ordinary scene copy, load it from a save record, spawn it on the server
                // and then put it in the inventory.
                var instance = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                if (instance == null) { Say("could not create that item"); return; }
                // The holder is set before the save data is loaded and before the network spawn.
                instance.SetSyncedHolder(player, true);

                var save = new SavedItem();
                save.Exists = true;
                save.InventorySlot = (byte)slot;
                save.ItemID = _lastFishId.Value;
                save.Weight = weight;
                // Loading from a save record applies the item id, slot and weight in one step.
                instance.LoadFromSave(save);

                Creature creature = null;
                try { creature = instance.Creature; } catch { }
                // A creature is marked to die on spawn, so it arrives as a caught fish rather than
                // a live one.
                if (creature != null) creature.ServerKillOnSpawn();

                var sm = InstanceFinder.ServerManager;
                // Without a server manager the new object is destroyed, so no copy that is not
                // networked is left in the scene.
                if (sm == null)
                {
                    UnityEngine.Object.Destroy(instance.gameObject);
                    Say("the server is not running");
                    return;
                }

                // The object is spawned with no owning connection, before it is placed in the
                // inventory slot.
                sm.Spawn(instance.gameObject, (NetworkConnection)null);
                inv.AddItem((byte)slot, instance);

                string what = (target == null ? "an ordinary " : target.Name + " ") + _lastFishLabel;
                Say("spawned " + what + "  (weight " + weight.ToString("0.000") + "x)");
                // Slot numbers in the log start at 1, while the inventory calls use 0-based slots.
                Log.Info("debug menu: spawned " + what + " into slot " + (slot + 1)
                    + ", weight " + weight.ToString("0.000") + "x");
            }
            catch (Exception ex)
            {
                Log.Ex("DebugMenu.SpawnForced", ex);
                Say("spawn failed - see the log");
            }
        }

        /// <summary>Same flow as SpawnForced, but for a pickup variant.</summary>
        private void SpawnForcedPickup(Pickup target)
        {
            try
            {
                if (!RequireHost()) return;

                if (_lastFishId == null)
                {
                    Say("hold a fish once this session first, so I know what species to spawn");
                    return;
                }

                var prefab = GameInfo.GetSpawnable(_lastFishId.Value);
                if (prefab == null)
                {
                    Say("that species is no longer in the game (id " + _lastFishId.Value + ")");
                    return;
                }

                // A pickup always needs a specific weight; there is no ordinary fallback, so a
                // failed search stops the spawn.
                if (!Pickups.TryFindDebugWeight(target, out float weight, out string why))
                {
                    Say("could not spawn a " + target.Name + ": " + why);
                    return;
                }

                var player = Me;
                if (player == null || player.Inventory == null) { Say("no local player inventory"); return; }
                var inv = player.Inventory;

                int slot = Backpack.FirstFreeHotbarSlot(inv);
                if (slot < 0) { Say("no free inventory slot - drop or store something first"); return; }

                var body = BodyOf(player);
                Vector3 at = body != null ? body.position : Vector3.zero;

                // Same flow as SpawnForced.
                var instance = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                if (instance == null) { Say("could not create that item"); return; }
                instance.SetSyncedHolder(player, true);

                var save = new SavedItem();
                save.Exists = true;
                save.InventorySlot = (byte)slot;
                save.ItemID = _lastFishId.Value;
                save.Weight = weight;
                instance.LoadFromSave(save);

                Creature creature = null;
                try { creature = instance.Creature; } catch { }
                if (creature != null) creature.ServerKillOnSpawn();

                var sm = InstanceFinder.ServerManager;
                if (sm == null)
                {
                    UnityEngine.Object.Destroy(instance.gameObject);
                    Say("the server is not running");
                    return;
                }

                sm.Spawn(instance.gameObject, (NetworkConnection)null);
                inv.AddItem((byte)slot, instance);

                Say("spawned " + target.Name + "  (weight " + weight.ToString("0.000") + "x)");
                Log.Info("debug menu: spawned pickup " + target.Name + " into slot " + (slot + 1)
                    + ", weight " + weight.ToString("0.000") + "x");
            }
            catch (Exception ex)
            {
                Log.Ex("DebugMenu.SpawnForcedPickup", ex);
                Say("spawn failed - see the log");
            }
        }

        private void DrawWeapons()
        {
            var item = Held;
            // Both can be present, and then both sections are drawn.
            var gun = item != null ? item.Weapon : null;
            var melee = item != null ? item.Melee : null;

            if (gun == null && melee == null)
            {
                GUILayout.Label("hold a gun or a melee weapon to use this tab");
                return;
            }
            // Upgrade buttons are still drawn for clients; UpgradeGun and UpgradeMelee refuse
            // through RequireHost.
            if (!IsHost) GUILayout.Label("(host only - the server owns upgrade tiers)");

            if (gun != null)
            {
                Header("gun");
                try
                {
                    var a = gun.Attachments;
                    Row("bullet tier", a._syncedBulletIndex.Value.ToString());
                    Row("damage", a.Damage.ToString());
                    // A null next upgrade means this gun is at the top tier.
                    var next = a.GetNextBulletUpgrade(255);
                    Row("next tier", next == null ? "at the top of the ladder"
                        : "damage " + next.Damage + " for $" + next.Cost.ToString("N0"));

                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("+1 tier")) UpgradeGun(a, 1);
                    if (GUILayout.Button("+5")) UpgradeGun(a, 5);
                    // The large step count works as "until the top", because the upgrade loop
                    // stops when no next tier exists.
                    if (GUILayout.Button("max out")) UpgradeGun(a, 999);
                    GUILayout.EndHorizontal();

                    GUILayout.Label("next tiers on this gun:");
                    // The preview is given the name of the ladder field, the current tier index
                    // and a limit of 8.
                    GUILayout.Label(Upgrades.LadderPreview(a, "_bulletUpgrades", a._syncedBulletIndex.Value, 8));
                }
                catch (Exception ex) { GUILayout.Label("gun unavailable: " + ex.Message); }
            }

            if (melee != null)
            {
                Header("melee");
                try
                {
                    Row("sharpness tier", melee.SharpnessIndex.ToString());
                    var cur = melee.GetCurSharpness();
                    if (cur != null) Row("damage", cur.Damage.ToString());
                    var next = melee.GetNextSharpnessUpgrade(255);
                    Row("next tier", next == null ? "at the top of the ladder"
                        : "damage " + next.Damage + " for $" + next.Cost.ToString("N0"));

                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("+1 tier")) UpgradeMelee(melee, 1);
                    if (GUILayout.Button("+5")) UpgradeMelee(melee, 5);
                    if (GUILayout.Button("max out")) UpgradeMelee(melee, 999);
                    GUILayout.EndHorizontal();

                    GUILayout.Label("next tiers on this weapon:");
                    GUILayout.Label(Upgrades.LadderPreview(melee, "_sharpnessUpgrades", melee.SharpnessIndex, 8));
                }
                catch (Exception ex) { GUILayout.Label("melee unavailable: " + ex.Message); }
            }
        }

        // ---------------------------------------------------------------- actions

        private static int ParseInt(string s, int fallback)
        {
            // Invariant culture with integer style means group separators fail; for example
            // "1,000" gives the fallback.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;
        }

        private static float ParseFloat(string s, float fallback)
        {
            // Float style does not allow separators either, so "1,5" fails and gives the fallback,
            // while "1.5" parses.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
        }

        private void GiveMoney(int amount)
        {
            // A zero amount returns before the host check, so it shows no notice at all.
            if (amount == 0 || !RequireHost()) return;
            try
            {
                // Negative amounts are sent as a positive removal; the notice shows the absolute
                // value.
                if (amount > 0) MoneyManager.AddMoney(amount, Me);
                else MoneyManager.RemoveMoney(-amount, Me);
                Say((amount > 0 ? "added $" : "removed $") + Mathf.Abs(amount).ToString("N0"));
            }
            catch (Exception ex) { Log.Ex("DebugMenu.GiveMoney", ex); }
        }

        private void SetLuck(int level)
        {
            if (!RequireHost()) return;
            try
            {
                // Order matters: the new level is saved for the current world and then sent to
                // clients, so both see the same value.
                Luck.Level = level;
                Luck.SaveForCurrentSave();
                Net.BroadcastState();
                Say("luck set to " + Luck.Level);
            }
            catch (Exception ex) { Log.Ex("DebugMenu.SetLuck", ex); }
        }

        private void SetAscension(int tier)
        {
            if (!RequireHost()) return;
            try
            {
                Ascension.Level = tier;
                // Ascension is saved through the same luck save call, then sent to clients the
                // same way.
                Luck.SaveForCurrentSave();
                Net.BroadcastState();
                Say("ascension set to " + Ascension.Level + " (health x"
                    + Ascension.HpMultiplier().ToString("0.##") + ")");
            }
            catch (Exception ex) { Log.Ex("DebugMenu.SetAscension", ex); }
        }

        private void HealUp()
        {
            if (!RequireHost()) return;
            try
            {
                var vitals = Me != null ? Me.Vitals : null;
                if (vitals == null) return;
                // The synced fields are written directly: health and fullness to 100, poison and
                // fire to 0.
                vitals._syncedHealth.Value = 100;
                vitals._syncedFullness.Value = 100;
                vitals._syncedPoison.Value = 0;
                vitals._syncedFire.Value = 0;
                Say("healed and fed");
            }
            catch (Exception ex) { Log.Ex("DebugMenu.HealUp", ex); }
        }

        private void SetHeldWeight(float weight)
        {
            if (!RequireHost()) return;
            try
            {
                var item = Held;
                if (item == null) return;
                // The weight is clamped to 0.05 to 100 before it is written to the synced field.
                item._syncedRandomWeight.Value = Mathf.Clamp(weight, 0.05f, 100f);
                Say("weight set to " + weight.ToString("0.000") + "x  ->  " + item.GetName()
                    + ", $" + item.TotalWorth.ToString("N0"));
            }
            catch (Exception ex) { Log.Ex("DebugMenu.SetHeldWeight", ex); }
        }

        private void UpgradeGun(Attachments a, int steps)
        {
            if (!RequireHost()) return;
            try
            {
                int done = 0;
                for (int i = 0; i < steps; i++)
                {
                    // Checking for a next tier before each step means "max out" stops at the top,
                    // and done counts only the upgrades that were applied.
                    if (a.GetNextBulletUpgrade(255) == null) break;
                    a.UpgradeBullets();
                    done++;
                }
                Say(done == 0 ? "already at the top tier" : "gun up " + done + " tier(s), damage now " + a.Damage);
            }
            catch (Exception ex) { Log.Ex("DebugMenu.UpgradeGun", ex); }
        }

        private void UpgradeMelee(Melee m, int steps)
        {
            if (!RequireHost()) return;
            try
            {
                int done = 0;
                for (int i = 0; i < steps; i++)
                {
                    if (m.GetNextSharpnessUpgrade(255) == null) break;
                    m.UpgradeSharpness();
                    done++;
                }
                // Damage is read again after upgrading; when there is no current sharpness it
                // shows "?".
                var cur = m.GetCurSharpness();
                Say(done == 0 ? "already at the top tier" : "melee up " + done + " tier(s), damage now "
                    + (cur != null ? cur.Damage.ToString() : "?"));
            }
            catch (Exception ex) { Log.Ex("DebugMenu.UpgradeMelee", ex); }
        }
    }
}
