// Stands in for Unity's screen, EventSystem and input devices, as the host's (stand-in-only) API: what the
// player would see and do. StubEngine.Step calls StubUI at the start and end of each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace UnityEngine
{
    /// <summary>The host's view of the screen: the last frame's text, and clicks on what is shown.</summary>
    public static class StubScreen
    {
        /// <summary>The last completed frame's IMGUI text, then the texts of the shown canvases, a line each.</summary>
        public static IReadOnlyList<string> Lines
        {
            get
            {
                var l = new List<string>(StubUI.Shown);
                foreach (var g in StubUI.Texts(false)) StubUI.Split(StubUI.TextOf(g), l);
                return l;
            }
        }

        /// <summary>Next frame, the IMGUI button (or toolbar entry) with this label returns true once.
        /// A button of last frame with exactly this label wins, else the first whose label contains it;
        /// nth picks a later one of the same label.</summary>
        public static void ClickButton(string labelContains, int nth = 1) { StubUI.WantButton = labelContains; StubUI.WantNth = nth; }

        /// <summary>Clicks for one frame at the centre of the shown canvas text equal to (else containing)
        /// this, or of its parent Image when it has one. False when no such text is shown.</summary>
        public static bool ClickUi(string textContains, int nth = 1)
        {
            var all = StubUI.Texts(true);
            Graphic hit = all.Where(g => StubUI.TextOf(g).Trim() == textContains).Skip(nth - 1).FirstOrDefault()
                       ?? all.Where(g => StubUI.TextOf(g).Contains(textContains)).Skip(nth - 1).FirstOrDefault();
            if (hit == null) return false;
            var t = hit.transform.parent;
            var img = t == null ? null : t.GetComponent<Image>();
            Rect r = (img != null ? img.rectTransform : hit.rectTransform).ScreenRect();
            StubInput.Click(new Vector2(r.x + r.width / 2f, r.y + r.height / 2f));
            return true;
        }
    }

    /// <summary>The host's keyboard and mouse: each press or click acts for exactly the next frame step.</summary>
    public static class StubInput
    {
        static readonly HashSet<Key> _pending = new HashSet<Key>(), _down = new HashSet<Key>();
        static bool _pendingClick;
        static Vector2 _pendingAt;
        internal static bool Clicking { get; private set; }
        /// <summary>Where the mouse is; it stays at the last click.</summary>
        internal static Vector2 MousePosition { get; private set; }

        public static void Press(Key key) { _pending.Add(key); }
        public static void Click(Vector2 screenPoint) { _pendingClick = true; _pendingAt = screenPoint; }
        internal static bool IsDown(Key key) { return _down.Contains(key); }

        internal static void BeginFrame()
        {
            _down.Clear();
            _down.UnionWith(_pending);
            _pending.Clear();
            Clicking = _pendingClick;
            if (_pendingClick) MousePosition = _pendingAt;
            _pendingClick = false;
        }

        internal static void EndFrame() { _down.Clear(); Clicking = false; }

        internal static void Reset() { _pending.Clear(); _down.Clear(); _pendingClick = Clicking = false; MousePosition = Vector2.zero; }
    }

    /// <summary>The frame hooks StubEngine.Step calls, and the IMGUI recorder.</summary>
    internal static class StubUI
    {
        static List<string> _lines = new List<string>(), _buttons = new List<string>(), _lastButtons = new List<string>();
        internal static List<string> Shown = new List<string>();
        internal static string WantButton;
        internal static int WantNth = 1;
        static int _skip;
        static string _click;
        static bool _clickContains;
        static GameObject _uiTarget;

        /// <summary>Applies the host's pending presses and clicks, and starts a new IMGUI record.</summary>
        public static void BeginFrame()
        {
            StubInput.BeginFrame();
            _lines = new List<string>();
            _buttons = new List<string>();
            _click = null;
            if (WantButton != null)
            {
                _click = _lastButtons.FirstOrDefault(b => b == WantButton) ?? _lastButtons.FirstOrDefault(b => b.Contains(WantButton));
                _clickContains = _click == null;
                if (_click == null) _click = WantButton;
                WantButton = null; _skip = WantNth - 1;
            }
            _uiTarget = StubInput.Clicking ? Handler(StubInput.MousePosition) : null;
        }

        /// <summary>Publishes the frame's screen text, sends the click to the uGUI button under it, and releases the presses.</summary>
        public static void EndFrame()
        {
            Shown = _lines;
            _lastButtons = _buttons;
            _click = null;
            var go = _uiTarget;
            _uiTarget = null;
            if (go != null && go.activeInHierarchy)
            {
                try
                {
                    var b = go.GetComponent<Button>();
                    if (b != null && b.enabled && b.interactable && b.onClick != null) b.onClick.Invoke();
                }
                catch (Exception e) { StubEngine.Exceptions.Add(e); Debug.LogException(e); }
            }
            StubInput.EndFrame();
        }

        public static void Reset()
        {
            StubInput.Reset();
            Cursor.Reset();
            _lines = new List<string>(); Shown = new List<string>(); _buttons = new List<string>(); _lastButtons = new List<string>();
            WantButton = _click = null;
            _uiTarget = null;
        }

        internal static void Split(string text, List<string> into)
        {
            if (string.IsNullOrEmpty(text)) return;
            foreach (var s in text.Split('\n')) if (s.Trim().Length > 0) into.Add(s.TrimEnd('\r'));
        }

        internal static void Record(string text) { Split(text, _lines); }

        internal static bool Button(string label)
        {
            label = label ?? "";
            Record(label);
            _buttons.Add(label);
            if (_click == null || !(_clickContains ? label.Contains(_click) : label == _click)) return false;
            if (_skip-- > 0) return false;
            _click = null;
            return true;
        }

        internal static string TextField(string text, int maxLength)
        {
            text = text ?? "";
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            Record(text);
            return text;
        }

        // ---- uGUI: what the shown canvases hold, in draw order ----

        internal static string TextOf(Graphic g)
        {
            var tmp = g as TMP_Text;
            if (tmp != null) return tmp.text ?? "";
            var t = g as Text;
            return t != null ? t.text ?? "" : "";
        }

        /// <summary>The non-empty texts shown; clickable ones only (under a screen-space canvas) when asked.</summary>
        internal static List<Graphic> Texts(bool clickable)
        {
            return Graphics(clickable).Where(g => (g is TMP_Text || g is Text) && TextOf(g).Trim().Length > 0).ToList();
        }

        /// <summary>The enabled graphics on active objects under enabled root canvases, bottom-most first:
        /// canvases by sorting order (overlays above the rest), then in hierarchy order.</summary>
        static List<Graphic> Graphics(bool screenOnly)
        {
            var list = new List<Graphic>();
            var roots = Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude)
                .Where(c => c.enabled && c.gameObject.activeInHierarchy && !HasCanvasAbove(c.transform))
                .Where(c => !screenOnly || c.renderMode != RenderMode.WorldSpace)
                .OrderBy(c => c.renderMode == RenderMode.ScreenSpaceOverlay ? 1 : 0).ThenBy(c => c.sortingOrder);
            foreach (var c in roots) Walk(c.transform, list);
            return list;
        }

        static bool HasCanvasAbove(Transform t)
        {
            for (var p = t.parent; p != null; p = p.parent) if (p.GetComponent<Canvas>() != null) return true;
            return false;
        }

        static void Walk(Transform t, List<Graphic> into)
        {
            if (!t.gameObject.activeSelf) return;
            var c = t.GetComponent<Canvas>();
            if (c != null && !c.enabled) return;
            var g = t.GetComponent<Graphic>();
            if (g != null && g.enabled) into.Add(g);
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), into);
        }

        /// <summary>As the EventSystem does: the top-most raycast target under the point, then the nearest object
        /// at or above it with a Button.</summary>
        static GameObject Handler(Vector2 at)
        {
            var hit = Graphics(true).LastOrDefault(g => g.raycastTarget && g.rectTransform != null && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, at));
            for (var t = hit == null ? null : hit.transform; t != null; t = t.parent)
                if (t.GetComponent<Button>() != null) return t.gameObject;
            return null;
        }
    }
}
