// Stands in for Unity's UI (uGUI): Canvas, RectTransform and its geometry, Image, Text, Button,
// layout groups, event triggers and UnityEvent. Nothing is drawn; a RectTransform works out its
// rectangle on a 1920x1080 screen (origin bottom-left), which is what clicks and hit tests use.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; }
    }

    public sealed class CanvasRenderer : Component { }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - sizeDelta * pivot; }
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += d * (Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + sizeDelta * (Vector2.one - pivot); }
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += d * pivot;
            }
        }

        // Maps own space to the screen (or to a world-space canvas's own space): p' = p * s + o.
        // A rect with no RectTransform parent fills the screen, unless it is a world-space canvas,
        // which is sizeDelta big in its own space. The canvas scaler is ignored: the screen is the reference.
        void Layout(out Vector2 s, out Vector2 o, out Vector2 size)
        {
            var parent = this.parent as RectTransform;
            if (parent == null)
            {
                s = Vector2.one;
                if (WorldRoot() != null) { size = sizeDelta; o = Vector2.zero; return; }
                size = new Vector2(Screen.width, Screen.height);
                o = size * pivot;
                return;
            }
            Vector2 ps, po, psize;
            parent.Layout(out ps, out po, out psize);
            Vector2 pmin = -parent.pivot * psize;
            size = psize * (anchorMax - anchorMin) + sizeDelta;
            Vector2 at = pmin + psize * (anchorMin + (anchorMax - anchorMin) * pivot) + anchoredPosition;
            s = ps * (Vector2)localScale;
            o = po + ps * at;
        }

        RectTransform WorldRoot()
        {
            RectTransform r = this;
            while (r.parent is RectTransform) r = (RectTransform)r.parent;
            var c = r.GetComponent<Canvas>();
            return c != null && c.renderMode == RenderMode.WorldSpace ? r : null;
        }

        internal bool InWorldSpace { get { return WorldRoot() != null; } }

        /// <summary>The rectangle on the screen, for rects under a screen-space canvas (or none).</summary>
        internal Rect ScreenRect()
        {
            Vector2 s, o, size;
            Layout(out s, out o, out size);
            Vector2 a = -pivot * size * s + o, b = (Vector2.one - pivot) * size * s + o;
            return new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right. Screen pixels under a screen-space canvas.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Vector2 s, o, size;
            Layout(out s, out o, out size);
            Vector2 min = -pivot * size, max = min + size;
            var pts = new[] { min, new Vector2(min.x, max.y), max, new Vector2(max.x, min.y) };
            var root = WorldRoot();
            for (int i = 0; i < 4; i++)
            {
                Vector2 p = pts[i] * s + o;
                fourCornersArray[i] = root != null ? root.TransformPoint(p) : (Vector3)p;
            }
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) { return RectangleContainsScreenPoint(rect, screenPoint, null); }

        /// <summary>Screen-space rects are tested directly; a world-space one through the camera's view of its corners.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            Rect r;
            if (rect.InWorldSpace)
            {
                var c = new Vector3[4];
                rect.GetWorldCorners(c);
                Vector2 a = WorldToScreenPoint(cam, c[0]), b = WorldToScreenPoint(cam, c[2]);
                r = new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
            }
            else r = rect.ScreenRect();
            return screenPoint.x >= r.x && screenPoint.x <= r.x + r.width && screenPoint.y >= r.y && screenPoint.y <= r.y + r.height;
        }

        /// <summary>With no camera, world space is screen space (as for an overlay canvas).</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 p = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(p.x, p.y);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> Calls = new List<Delegate>();
        /// <summary>Listeners set up in the editor; the stand-in has no editor, so none.</summary>
        public int GetPersistentEventCount() { return 0; }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { Calls.Add(call); }
        public void Invoke() { foreach (UnityAction a in Calls.ToArray()) a(); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public enum EventTriggerType
    {
        PointerDown, PointerUp, PointerClick, Submit
    }

    /// <summary>Its entries, each for one event type; the stand-in's clicks go to Buttons only.</summary>
    public class EventTrigger : MonoBehaviour
    {
        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
        }

        List<Entry> _triggers = new List<Entry>();
        public List<Entry> triggers { get { return _triggers; } }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; } = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic { }

    /// <summary>The legacy UI text.</summary>
    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEngine.Events.UnityEvent { }
        ButtonClickedEvent _onClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get { return _onClick; } set { _onClick = value; } }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public abstract class LayoutGroup : UIBehaviour { }

    public static class LayoutRebuilder
    {
        /// <summary>The stand-in has no layout group that arranges anything, so there is nothing to rebuild.</summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}
