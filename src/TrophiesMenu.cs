/*
 * Shows the found-fish side of CatchStats in a draggable IMGUI window that a configurable key
 * opens and closes. Bootstrap creates one host object only when catch stats are enabled. Awake
 * resolves the key name, Update polls the keyboard, and Toggle flips the open state, switching the
 * game's player input off or back on. While open, OnGUI builds the shared static styles once and
 * then has DrawWindow read the per-save and lifetime tallies afresh on every frame, so the figures
 * stay current without any caching here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace HtfExpanded
{
    // <summary>The in-game trophies screen, for the found-fish side of CatchStats.</summary>
    public class TrophiesMenu : MonoBehaviour
    {
        /// <summary>
        /// Set only by Bootstrap, so a second call finds it and adds no duplicate host.
        /// </summary>
        private static TrophiesMenu _instance;
        private bool _open;
        /// <summary>
        /// Starting position and size; GUI.Window hands back the dragged rect, which is stored here
        /// so the window stays where it was left.
        /// </summary>
        private Rect _rect = new Rect(60f, 60f, 480f, 560f);
        private Vector2 _scroll;
        /// <summary>
        /// Default used until Awake parses the configured key name.
        /// </summary>
        private Key _toggleKey = Key.F2;
        /// <summary>
        /// All styles below are null until the first OnGUI while open, and EnsureStyles treats
        /// _window alone as the sign that every one of them exists.
        /// </summary>
        private static GUIStyle _window;
        private static GUIStyle _summaryLabel;
        private static GUIStyle _summaryValue;
        private static GUIStyle _species;
        private static GUIStyle _tierValue;
        private static GUIStyle _hint;
        private static GUIStyle _empty;
        private static GUIStyle _divider;
        /// <summary>
        /// Index 0 is the ordinary tier; index t from 1 upward matches Variants.Tiers[t - 1].
        /// </summary>
        private static GUIStyle[] _tierName;
        private static readonly Color PanelBg = new Color(0.05f, 0.07f, 0.10f, 0.97f);
        private static readonly Color TitleGold = new Color(1.00f, 0.84f, 0.28f, 1f);
        private static readonly Color TextLight = new Color(0.90f, 0.93f, 0.96f, 1f);
        private static readonly Color TextDim = new Color(0.60f, 0.66f, 0.72f, 1f);
        private static readonly Color DividerColor = new Color(0.22f, 0.26f, 0.32f, 1f);

        public static void Bootstrap()
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnableCatchStats) return;
                if (_instance != null) return;
                GameObject host = new GameObject("HTFX_TrophiesMenu");
                // Keeps the menu alive across scene loads so one instance serves the whole
                // session.
                DontDestroyOnLoad(host);
                _instance = host.AddComponent<TrophiesMenu>();
                Log.Info("trophies menu ready - press " + Cfg.TrophiesMenuKey + " to open");
            }
            catch (Exception ex) { Log.Ex("TrophiesMenu.Bootstrap", ex); }
        }

        private void Awake()
        {
            // The match ignores case, so "f3" gives Key.F3; an unknown name such as "Foo" makes
            // TryParse overwrite the field, so F2 is put back explicitly.
            if (!Enum.TryParse(Cfg.TrophiesMenuKey, true, out _toggleKey)) _toggleKey = Key.F2;
        }

        private void Update()
        {
            try
            {
                Keyboard kb = Keyboard.current;
                // Keyboard.current is null when no keyboard is present, and then the key is simply
                // never seen.
                if (kb != null && kb[_toggleKey].wasPressedThisFrame) Toggle();
                if (_open)
                {
                    // Reasserted on every frame while open, so the cursor stays free even if
                    // something else locks it in between.
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
            }
            catch (Exception ex) { Log.Ex("TrophiesMenu.Update", ex); }
        }

        private void Toggle()
        {
            _open = !_open;
            try
            {
                PlayerInput input = GameInfo.Input;
                if (input != null)
                {
                    // Player input is off while the window is open, so the toggle key and clicks
                    // don't also drive the game.
                    if (_open) input.DeactivateInput();
                    else input.ActivateInput();
                }
            }
            catch (Exception ex) { Log.Ex("TrophiesMenu.Toggle input", ex); }
            // Put the cursor back the way the game wants it when the screen
            // goes away - it's locked to the screen the rest of the time.
            if (!_open)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        private void OnGUI()
        {
            if (!_open) return;
            try
            {
                EnsureStyles();
                // A fixed window id keeps IMGUI treating this as the same window from frame to
                // frame.
                _rect = GUI.Window(0x48544654, _rect, new GUI.WindowFunction(DrawWindow), "Trophies", _window);
            }
            catch (Exception ex) { Log.Ex("TrophiesMenu.OnGUI", ex); }
        }

        private void DrawWindow(int id)
        {
            // The title bar drags the window; _rect keeps where it was left.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
            GUILayout.BeginHorizontal();
            GUILayout.Label("Caught this save", _summaryLabel);
            GUILayout.FlexibleSpace();
            GUILayout.Label(CatchStats.TotalCaught(CatchStats.PerSave).ToString("N0"), _summaryValue);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Lifetime", _summaryLabel);
            GUILayout.FlexibleSpace();
            GUILayout.Label(CatchStats.TotalCaught(CatchStats.Lifetime).ToString("N0"), _summaryValue);
            GUILayout.EndHorizontal();

            Divider();

            // The footer still appears here, so the close hint shows even with nothing caught.
            if (CatchStats.PerSave.Count == 0)
            {
                GUILayout.Space(8f);
                GUILayout.Label("Nothing caught yet - go fishing.", _empty);
                Footer();
                return;
            }

            _scroll = GUILayout.BeginScrollView(_scroll, false, false);
            // Keys are copied and sorted on every draw, ignoring case, so "bass" lists before
            // "Carp".
            List<string> names = new List<string>(CatchStats.PerSave.Keys);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string sp in names)
            {
                SpeciesRecord r = CatchStats.PerSave[sp];
                GUILayout.Label(r.Species, _species);
                // Tiers run from highest down to 1, then ordinary last; rows with a zero count are
                // skipped, and TierCounts must hold at least Tiers.Length + 1 entries.
                for (int t = Variants.Tiers.Length; t >= 1; t--)
                    if (r.TierCounts[t] > 0) DrawTierRow(t, r.TierCounts[t], r.TierBestWeight[t]);
                if (r.TierCounts[0] > 0) DrawTierRow(0, r.TierCounts[0], r.TierBestWeight[0]);
                GUILayout.Space(4f);
            }
            GUILayout.EndScrollView();
            Footer();
        }

        private void Footer()
        {
            GUILayout.Space(4f);
            GUILayout.Label("Press " + _toggleKey + " to close.", _hint);
        }

        private void DrawTierRow(int tier, int count, float best)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(16f);
            string name = tier > 0 ? Variants.Tiers[tier - 1].Name : "Ordinary";
            GUILayout.Label(name, _tierName[tier]);
            GUILayout.FlexibleSpace();
            // Best weight shows three decimals with an x, so 1.25 reads "1.250x".
            GUILayout.Label(count.ToString("N0") + "   best " + best.ToString("0.000") + "x", _tierValue);
            GUILayout.EndHorizontal();
        }

        // ---------------------------------------------------------------
        // Look - a dark panel with a gold title, and one colour per tier.
        // ---------------------------------------------------------------
        private static Texture2D Solid(Color c)
        {
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            // HideAndDontSave stops the texture being unloaded as unused, which matters because
            // the static styles keep pointing at it.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        private static Color HexColor(string hex, Color fallback)
        {
            // Needs a leading '#' and six hex digits after it; anything past seven characters is
            // ignored, so "#FF8000AA" reads as orange with alpha forced to 1, and bad digits throw
            // inside the try and give the fallback.
            if (string.IsNullOrEmpty(hex) || hex.Length < 7 || hex[0] != '#') return fallback;
            try
            {
                int r = Convert.ToInt32(hex.Substring(1, 2), 16);
                int g = Convert.ToInt32(hex.Substring(3, 2), 16);
                int b = Convert.ToInt32(hex.Substring(5, 2), 16);
                return new Color(r / 255f, g / 255f, b / 255f, 1f);
            }
            catch { return fallback; }
        }

        private static GUIStyle Label(Color color, int size)
        {
            // GUI.skin may only be read inside OnGUI, which is why the styles are built lazily
            // from there.
            GUIStyle s = new GUIStyle(GUI.skin.label);
            s.normal.textColor = color;
            s.fontSize = size;
            return s;
        }

        private static void EnsureStyles()
        {
            if (_window != null) return;
            _window = new GUIStyle(GUI.skin.window);
            _window.normal.background = Solid(PanelBg);
            _window.onNormal.background = _window.normal.background;
            _window.normal.textColor = TitleGold;
            _window.onNormal.textColor = TitleGold;
            _window.fontSize = 16;
            _window.border = new RectOffset(10, 10, 10, 10);
            _window.padding = new RectOffset(14, 14, 12, 12);

            _summaryLabel = Label(TextLight, 14);
            _summaryValue = Label(TitleGold, 18);
            _species = Label(TextLight, 15);
            _tierValue = Label(TextDim, 13);
            _hint = Label(TextDim, 12);
            _empty = Label(TextDim, 13);

            _divider = new GUIStyle();
            _divider.normal.background = Solid(DividerColor);

            // One slot more than the tier count, for the ordinary tier at index 0.
            _tierName = new GUIStyle[Variants.Tiers.Length + 1];
            for (int t = 0; t <= Variants.Tiers.Length; t++)
            {
                Color c = t == 0 ? TextLight : HexColor(Variants.Tiers[t - 1].Color, TextLight);
                _tierName[t] = Label(c, 13);
            }
        }

        private static void Divider()
        {
            GUILayout.Space(4f);
            // An empty label with a solid background, two pixels high, draws the dividing line.
            GUILayout.Label(GUIContent.none, _divider, GUILayout.Height(2f));
            GUILayout.Space(4f);
        }
    }
}
