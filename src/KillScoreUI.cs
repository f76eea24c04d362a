using System;
using System.Reflection;
using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// Speeds up the kill-score popup's count-up animation for large scores.
    ///
    /// The animation speed is scaled by log(target) / log(reference) once the target
    /// score passes the configured reference, capped at 50 times the game's own speed.
    /// Only the speed changes; the scores themselves are left alone.
    /// </summary>
    public static class KillScoreUI
    {
        private static FieldInfo _speed;
        private static FieldInfo _target;
        private static bool _warned;

        private static bool Resolve()
        {
            if (_speed != null && _target != null) return true;
            try
            {
                _speed = typeof(PlayerKillScore).GetField("_animateScoreSpeed",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                _target = typeof(PlayerKillScore).GetField("_targetScore",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }
            catch { }
            if ((_speed == null || _target == null) && !_warned)
            {
                _warned = true;
                Log.Warn("PlayerKillScore fields not found - the score popup keeps its vanilla timing.");
            }
            return _speed != null && _target != null;
        }

        /// <summary>
        /// Sets the popup's animation speed from the game's original speed and the
        /// current target score.
        /// </summary>
        public static void Rescale(PlayerKillScore ui)
        {
            try
            {
                Cfg.EnsureLoaded();
                if (ui == null || !Cfg.CapKillScoreAnimation || !Resolve()) return;

                float baseSpeed = (float)_speed.GetValue(ui);
                float target = (float)_target.GetValue(ui);
                // The first positive speed seen is kept as the game's own, so rescaling never
                // builds on a speed this code already set.
                if (_vanillaSpeed <= 0f)
                {
                    if (baseSpeed <= 0f) return;
                    _vanillaSpeed = baseSpeed;
                }

                // A reference below 10 is raised to 10, so the log divisor stays positive and the
                // factor stays finite.
                float reference = Mathf.Max(10f, Cfg.KillScoreAnimationReference);
                float factor = 1f;
                // With reference 1000 and target 1,000,000 the factor is 2, so the count runs
                // twice as fast.
                if (target > reference) factor = Mathf.Log(target) / Mathf.Log(reference);
                // The factor is clamped to between 1 and 50, so the popup is never slowed and
                // never sped up more than 50 times.
                _speed.SetValue(ui, _vanillaSpeed * Mathf.Clamp(factor, 1f, 50f));
            }
            catch (Exception e) { Log.Ex("KillScoreUI.Rescale", e); }
        }

        private static float _vanillaSpeed = -1f;
    }
}
