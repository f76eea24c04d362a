using System;
using FishNet.Object;
using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// Draws a caught fish at the size its weight says it is.
    ///
    /// The scale is the fish's synced weight raised to the configured exponent and
    /// clamped to the configured limits. Purely cosmetic; boss fish can be left out
    /// through the config.
    /// </summary>
    public sealed class FishSize : MonoBehaviour
    {
        private Item _item;
        private Vector3 _baseScale;
        private static int _logged;
        private bool _haveBase;
        /// <summary>
        /// NaN never equals any weight, so the first frame is always logged, and Refresh makes it
        /// log again.
        /// </summary>
        private float _lastWeight = float.NaN;

        public static void Attach(Item item)
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnableFishScaling || item == null) return;
                if (item.GetComponent<FishSize>() != null) return;
                Creature c = null;
                try { c = item.Creature; } catch { }
                if (c == null) return;
                // A failed boss check counts as not a boss, so the fish is scaled.
                if (!Cfg.ScaleBossFish) { try { if (Variants.IsBoss(c)) return; } catch { } }
                item.gameObject.AddComponent<FishSize>()._item = item;
            }
            catch (Exception e) { Log.Ex("FishSize.Attach", e); }
        }

        /// <summary>
        /// Re-enables the scaling on this item and makes it log the weight again, or
        /// attaches it if it is not there yet.
        /// </summary>
        public static void Refresh(Item item)
        {
            try
            {
                if (item == null) return;
                FishSize fs = item.GetComponent<FishSize>();
                if (fs != null) { fs.enabled = true; fs._lastWeight = float.NaN; }
                else Attach(item);
            }
            catch (Exception e) { Log.Ex("FishSize.Refresh", e); }
        }

        /// <summary>
        /// The multiplier a fish of this weight should be drawn at.
        /// </summary>
        public static float ScaleFor(float weight)
        {
            Cfg.EnsureLoaded();
            if (!Cfg.EnableFishScaling) return 1f;
            // Zero, negative, NaN or infinite weight draws at normal size.
            if (weight <= 0f || float.IsNaN(weight) || float.IsInfinity(weight)) return 1f;
            // For example, weight 2 with exponent 0.5 gives about 1.41 before clamping.
            double raw = Math.Pow(weight, Cfg.FishScaleExponent);
            if (double.IsNaN(raw) || double.IsInfinity(raw)) return 1f;
            return Mathf.Clamp((float)raw, Cfg.FishScaleMin, Cfg.FishScaleMax);
        }

        private void LateUpdate()
        {
            try
            {
                if (_item == null) { enabled = false; return; }
                float weight;
                try { weight = _item._syncedRandomWeight.Value; }
                catch { return; }        // synced slot not ready yet: look again next frame
                if (!_haveBase)
                {
                    // Captured once on the first frame that has a weight, so later scaling always
                    // works from the original size and never compounds.
                    _baseScale = transform.localScale;
                    _haveBase = true;
                }
                float target = ScaleFor(weight);
                Vector3 wanted = _baseScale * target;
                // Writes only on a real change, so the scale is not reassigned every frame.
                if ((transform.localScale - wanted).sqrMagnitude > 1e-8f)
                    transform.localScale = wanted;
                // Shared across all fish: at most 20 weight lines are logged per session.
                if (weight != _lastWeight && _logged < 20)
                {
                    _logged++;
                    Log.Info("fish size: " + _item.name + " weighs " + weight.ToString("0.00")
                        + "x, drawn at " + target.ToString("0.00") + "x size");
                }
                _lastWeight = weight;
            }
            catch (Exception e) { Log.Ex("FishSize.LateUpdate", e); enabled = false; }
        }
    }
}
