using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HtfExpanded
{
    /// <summary>
    /// The UGUI pieces shared by the storage and settings panels: colours, object builders,
    /// top-left placement, and mouse hotspots polled from Update.
    /// </summary>
    public static class UiKit
    {
        public static readonly Color Shade     = new Color(0f, 0f, 0f, 0.6f);
        public static readonly Color PanelBg   = new Color(0.05f, 0.07f, 0.10f, 0.97f);   // as TrophiesMenu
        public static readonly Color HeaderBg  = new Color(0.09f, 0.12f, 0.17f, 1f);
        public static readonly Color CellBg    = new Color(0.12f, 0.15f, 0.20f, 1f);
        public static readonly Color CellEmpty = new Color(0.08f, 0.10f, 0.13f, 1f);
        public static readonly Color TabOn     = new Color(0.20f, 0.36f, 0.52f, 1f);
        public static readonly Color TabOff    = new Color(0.13f, 0.16f, 0.21f, 1f);
        public static readonly Color Gold      = new Color(1.00f, 0.84f, 0.28f, 1f);      // TrophiesMenu's TitleGold
        public static readonly Color TextLight = new Color(0.90f, 0.93f, 0.96f, 1f);
        public static readonly Color TextDim   = new Color(0.60f, 0.66f, 0.72f, 1f);
        public static readonly Color Warn      = new Color(1.00f, 0.45f, 0.35f, 1f);
        public static readonly Color Good      = new Color(0.45f, 0.90f, 0.50f, 1f);

        private static TMP_FontAsset _font;

        /// <summary>The game's font: the first TextMeshPro font asset loaded, cached once found. May be null.</summary>
        public static TMP_FontAsset Font()
        {
            if (_font == null)
            {
                var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                if (all != null && all.Length > 0) _font = all[0];
            }
            return _font;
        }

        public static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        public static Image NewImage(string name, Transform parent, Color color)
        {
            var img = NewRect(name, parent).gameObject.AddComponent<Image>();
            img.color = color;
            return img;
        }

        public static TextMeshProUGUI NewText(string name, Transform parent, string text, int size, Color color, TextAlignmentOptions align)
        {
            var t = NewRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            var font = Font();
            if (font != null) t.font = font;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.text = text;
            return t;
        }

        /// <summary>
        /// Top-left origin with y running down: (x, y) is the offset of rt's top-left corner from
        /// its parent's, and (w, h) its size.
        /// </summary>
        public static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>Fills the parent.</summary>
        public static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        /// <summary>True in the frame the left mouse button went down.</summary>
        public static bool MouseClicked()
        {
            var mouse = Mouse.current;
            return mouse != null && mouse.leftButton.wasPressedThisFrame;
        }

        /// <summary>A clickable image. Base is the colour it returns to when the mouse leaves.</summary>
        public class Hotspot
        {
            public Image Image;
            public Action OnClick;
            public Color Base { get; set; }
        }

        /// <summary>
        /// A panel's clickable images. Rebuilding a panel clears them, so an action never reaches a
        /// destroyed cell.
        /// </summary>
        public class Hotspots
        {
            private readonly List<Hotspot> _all = new List<Hotspot>();

            public Hotspot Add(Image image, Action onClick)
            {
                var h = new Hotspot { Image = image, OnClick = onClick, Base = image.color };
                _all.Add(h);
                return h;
            }

            public void Clear() { _all.Clear(); }

            /// <summary>Lightens the hotspot under the mouse; every other one gets its Base back.</summary>
            public void Hover()
            {
                Hotspot over = Under();
                foreach (var h in _all)
                {
                    if (h.Image == null) continue;
                    Color b = h.Base;
                    h.Image.color = h == over ? new Color(b.r + 0.1f, b.g + 0.1f, b.b + 0.1f, b.a) : b;
                }
            }

            /// <summary>
            /// Runs the action of the hotspot under the mouse. Found first and run after, since an
            /// action usually rebuilds the panel and so clears this list.
            /// </summary>
            public void Click()
            {
                Hotspot h = Under();
                if (h != null && h.OnClick != null) h.OnClick();
            }

            /// <summary>The active image under the mouse; the last one added wins, as it draws on top.</summary>
            private Hotspot Under()
            {
                var mouse = Mouse.current;
                if (mouse == null) return null;
                Vector2 at = mouse.position.ReadValue();
                for (int i = _all.Count - 1; i >= 0; i--)
                {
                    var img = _all[i].Image;
                    if (img != null && img.gameObject.activeInHierarchy
                        && RectTransformUtility.RectangleContainsScreenPoint(img.rectTransform, at))
                        return _all[i];
                }
                return null;
            }
        }
    }
}
