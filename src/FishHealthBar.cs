/*
 * Shows a creature's current HP as a fraction of its max on a bar above it. Attach adds one
 * component per creature, skipping birds and types named Albatross. Awake copies the bar settings
 * from Cfg and builds a separate world-space canvas with a dark track and a coloured fill. Each
 * LateUpdate then shows or hides the bar, places it above the measured model height, copies the
 * main camera's rotation, and resizes and recolours the fill. Any error destroys the component,
 * which also destroys the canvas.
 */
using System;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.UI;

namespace HtfExpanded
{
    /// <summary>
    /// A health bar floating over a fish while it is being fought.
    ///
    /// Read off the creature's synced HP and drawn on a world-space canvas that is
    /// turned to face the camera every frame. It only reads; it changes nothing on
    /// the creature.
    /// </summary>
    public sealed class FishHealthBar : MonoBehaviour
    {
        private Creature _creature;
        private Renderer[] _renderers;
        private Canvas _canvas;
        private RectTransform _root;
        private RectTransform _fill;
        private Image _fillImage;
        /// <summary>
        /// Offset above the creature's pivot, recomputed from renderer bounds every half second.
        /// </summary>
        private float _height = 1.5f;
        /// <summary>
        /// Last ratio drawn; -1 forces the first update to set the fill width and colour.
        /// </summary>
        private float _shown = -1f;
        private float _width = 1.6f;
        private float _thickness = 0.16f;
        private float _lift = 0.15f;
        private float _opacity = 0.9f;
        private float _nextMeasure;
        private Camera _cam;
        private bool _onlyWhenDamaged;

        public static void Attach(Creature c)
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnableFishHealthBars || c == null) return;
                if (c is Bird) return;
                if (c.GetType().Name == "Albatross") return;
                if (c.GetComponent<FishHealthBar>() != null) return;
                // AddComponent runs Awake before _creature is assigned, so Awake reads only Cfg
                // and the child renderers.
                c.gameObject.AddComponent<FishHealthBar>()._creature = c;
            }
            catch (Exception e) { Log.Ex("FishHealthBar.Attach", e); }
        }

        private void Awake()
        {
            try
            {
                _renderers = GetComponentsInChildren<Renderer>(true);
                _width = Cfg.FishHealthBarWidth;
                _thickness = Cfg.FishHealthBarThickness;
                _lift = Cfg.FishHealthBarLift;
                _opacity = Cfg.FishHealthBarOpacity;
                _onlyWhenDamaged = Cfg.FishHealthBarOnlyWhenDamaged;
                Build();
            }
            catch (Exception e) { Log.Ex("FishHealthBar.Awake", e); Shutdown(); }
        }

        private void Build()
        {
            // The canvas object has no parent, so it is moved each frame and destroyed in
            // OnDestroy.
            GameObject go = new GameObject("HTFX Health Bar", typeof(RectTransform), typeof(Canvas));
            _canvas = go.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.WorldSpace;
            _canvas.sortingOrder = 50;

            _root = (RectTransform)go.transform;
            _root.anchorMin = new Vector2(0.5f, 0.5f);
            _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 0.5f);
            _root.sizeDelta = new Vector2(_width, _thickness);

            // The track spans the whole root and is created first, so the fill drawn after it sits
            // on top.
            MakeImage(_root, "Track", new Color(0.03f, 0.05f, 0.06f, 0.85f * _opacity));
            _fillImage = MakeImage(_root, "Fill", new Color(0.22f, 0.86f, 0.42f, 0.95f));
            _fill = _fillImage.rectTransform;
            // Anchored to the left edge with zero offsets, so setting anchorMax.x to the HP ratio
            // later makes the fill cover that fraction of the width.
            _fill.anchorMin = new Vector2(0, 0);
            _fill.anchorMax = new Vector2(0, 1);
            _fill.pivot = new Vector2(0, 0.5f);
            _fill.sizeDelta = Vector2.zero;
            _fill.anchoredPosition = Vector2.zero;
            _fill.offsetMin = Vector2.zero;
            _fill.offsetMax = Vector2.zero;
        }

        private Image MakeImage(Transform parent, string name, Color col)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            Image im = go.GetComponent<Image>();
            im.color = col;
            return im;
        }

        private void LateUpdate()
        {
            try
            {
                if (_creature == null || _canvas == null) { Shutdown(); return; }

                int hp = _creature._hp.Value;
                int max = _creature.MaxHp;
                // Guards the division below: a max of zero or less counts as 1.
                if (max <= 0) max = 1;

                // For example, with only-when-damaged set, 80 of 80 hides the bar and 79 of 80
                // shows it; 0 HP always hides it.
                bool show = hp > 0 && (!_onlyWhenDamaged || hp < max);
                if (_canvas.enabled != show) _canvas.enabled = show;
                if (!show) return;

                if (Time.unscaledTime >= _nextMeasure)
                {
                    // Unscaled time keeps the half-second remeasure running while the game's time
                    // scale is 0.
                    _nextMeasure = Time.unscaledTime + 0.5f;
                    RefreshHeight();
                }

                _root.position = transform.position + Vector3.up * _height;
                if (_cam == null) _cam = Camera.main;
                if (_cam != null) _root.rotation = _cam.transform.rotation;

                // For example, 30 of 100 gives 0.3, drawn orange because it lies between 0.25 and
                // 0.55; changes under 0.001 skip the update.
                float ratio = Mathf.Clamp01((float)hp / max);
                if (Mathf.Abs(ratio - _shown) > 0.001f)
                {
                    _shown = ratio;
                    _fill.anchorMax = new Vector2(ratio, 1);
                    _fillImage.color = ratio > 0.55f
                        ? new Color(0.22f, 0.86f, 0.42f, 0.95f * _opacity)
                        : ratio > 0.25f
                            ? new Color(1.0f, 0.70f, 0.16f, 0.96f * _opacity)
                            : new Color(1.0f, 0.20f, 0.18f, 0.96f * _opacity);
                }
            }
            catch (Exception e) { Log.Ex("FishHealthBar.LateUpdate", e); Shutdown(); }
        }

        private void RefreshHeight()
        {
            _height = 1.5f;
            if (_renderers == null || _renderers.Length == 0) return;
            // Starting from the first renderer's centre with zero size keeps the world origin out
            // of the union.
            Bounds b = new Bounds(_renderers[0].bounds.center, Vector3.zero);
            for (int i = 0; i < _renderers.Length; i++) b.Encapsulate(_renderers[i].bounds);
            // For example, models 0.8 tall with a lift of 0.15 put the bar 0.95 above the pivot,
            // while near-flat bounds keep 1.5.
            if (b.size.y > 0.01f) _height = b.size.y + _lift;
        }

        private void Shutdown()
        {
            // Removes only this component; OnDestroy then removes the canvas along with it.
            try { Destroy(this); } catch { }
        }

        private void OnDestroy()
        {
            try { if (_canvas != null) Destroy(_canvas.gameObject); } catch { }
            _canvas = null;
        }

        private void OnDisable()
        {
            try { if (_canvas != null) _canvas.enabled = false; } catch { }
        }

        private void OnEnable()
        {
            try { if (_canvas != null) _canvas.enabled = true; } catch { }
        }
    }
}
