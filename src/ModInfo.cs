/*
 * Holds fixed mod metadata and a static logging front end whose messages go to handlers set by
 * Bind, or to Unity's console with an [HTFX] prefix until then; each log method swallows its own
 * exceptions, so logging never throws into callers.
 */
using System;
using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// Central mod metadata: identifier, title, version and build tag.
    /// </summary>
    public static class ModInfo
    {
        public const string Guid    = "com.jordan.htfexpanded";
        public const string Name    = "How To Fish - Extended";
        public const string Version = "3.2.2";
        public const string Author  = "Jordan";
        public const string Build   = "";

        /// <summary>
        /// A space and Build are appended only when Build is non-empty, so a Build of "beta" would
        /// give "3.2.2 beta".
        /// </summary>
        public static string Display { get { return string.IsNullOrEmpty(Build) ? Version : Version + " " + Build; } }
    }

    /// <summary>
    /// Central diagnostics sink. Messages go to the bound handlers, or to
    /// UnityEngine.Debug if not bound (early startup).
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Each handler stays null until Bind runs, and Bind may pass null for any level, which
        /// routes that level back to Unity's console.
        /// </summary>
        private static Action<string> _info;
        private static Action<string> _warn;
        private static Action<string> _error;

        public static void Bind(Action<string> info, Action<string> warn, Action<string> error)
        {
            _info = info; _warn = warn; _error = error;
        }

        public static void Info(string m)  { try { if (_info  != null) _info(m);  else UnityEngine.Debug.Log("[HTFX] " + m); } catch {} }
        public static void Warn(string m)  { try { if (_warn  != null) _warn(m);  else UnityEngine.Debug.LogWarning("[HTFX] " + m); } catch {} }
        public static void Error(string m) { try { if (_error != null) _error(m); else UnityEngine.Debug.LogError("[HTFX] " + m); } catch {} }
        /// <summary>
        /// Ex ignores the bound handlers and always writes to Unity's error log, including the
        /// exception's full text from string concatenation.
        /// </summary>
        public static void Ex(string where, Exception e) { try { UnityEngine.Debug.LogError("[HTFX] exception in " + where + ": " + e); } catch {} }
    }
}
