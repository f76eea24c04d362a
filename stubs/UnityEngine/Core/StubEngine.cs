// Stand-in for Unity's player loop: the host calls StubEngine.Step to run one frame. Also Time, Debug and Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The host's handle on the engine (stand-in only): frame steps, reset and the data folder.</summary>
    public static class StubEngine
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal static readonly List<(Object obj, double at)> pending = new List<(Object, double)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Folder behind Application.persistentDataPath (dataPath is DataFolder + "/Game_Data").</summary>
        public static string DataFolder { get; set; } = Path.Combine(Path.GetTempPath(), "unity-stub-" + Environment.ProcessId);
        /// <summary>Exceptions thrown by lifecycle methods and coroutines (they are also printed, and the frame goes on).</summary>
        public static List<Exception> Exceptions { get; } = new List<Exception>();
        public static int Frame { get; private set; }

        public static void Steps(int n) { for (int i = 0; i < n; i++) Step(); }

        /// <summary>One frame: Start, Update, coroutines, LateUpdate, OnGUI, then the frame's Destroy calls; then time advances.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            Time.s_unscaledDelta = dt;
            Time.s_delta = dt * Time.timeScale;
            StubUI.BeginFrame();
            foreach (var b in Enabled()) if (!b.started && b.onEnabled) { b.started = true; Call(b, "Start"); }
            foreach (var b in Enabled()) if (b.started && b.onEnabled) Call(b, "Update");
            foreach (var g in live.ToArray())
                foreach (var c in g.comps.ToArray())
                    if (c is MonoBehaviour m && !m._destroyed && g.activeInHierarchy)
                    {
                        foreach (var r in m.routines.ToArray()) if (r.Ready) Guard(r.Advance);
                        m.routines.RemoveAll(r => r.done);
                    }
            foreach (var b in Enabled()) if (b.started && b.onEnabled) Call(b, "LateUpdate");
            foreach (var b in Enabled()) if (b.onEnabled) Call(b, "OnGUI");
            StubUI.EndFrame();
            while (true)
            {
                int i = pending.FindIndex(p => p.at <= Time.s_time);
                if (i < 0) break;
                var o = pending[i].obj; pending.RemoveAt(i);
                if (o) Guard(o.DestroyNow);
            }
            Time.s_time += Time.s_delta;
            Time.s_unscaledTime += dt;
            Frame++;
        }

        /// <summary>Destroys every live object at once and clears the engine's state (for tests).</summary>
        public static void Reset()
        {
            foreach (var g in live.ToArray()) if (g.transform._parent == null) Guard(g.DestroyNow);
            foreach (var g in live.ToArray()) Guard(g.DestroyNow);
            live.Clear(); pending.Clear(); Exceptions.Clear(); ScriptableObject.loaded.Clear();
            Time.s_time = Time.s_unscaledTime = 0; Time.s_delta = Time.s_unscaledDelta = 0; Time.timeScale = 1f;
            Frame = 0;
            StubUI.Reset();
        }

        static List<Behaviour> Enabled()
        {
            var l = new List<Behaviour>();
            foreach (var g in live.ToArray()) foreach (var c in g.comps) if (c is Behaviour b && b.onEnabled) l.Add(b);
            return l;
        }

        internal static void Register(GameObject g) { g.registered = true; live.Add(g); }

        /// <summary>Brings the behaviours of g and its children up to date with their objects' activity.</summary>
        internal static void Refresh(GameObject g)
        {
            if (!g.registered) return;
            foreach (var c in g.comps.ToArray()) if (c is Behaviour b) Refresh(b);
            foreach (var k in g.transform.kids.ToArray()) Refresh(k.gameObject);
        }

        /// <summary>Awake the first time the object is active, then OnEnable / OnDisable as (active and enabled) changes.
        /// Coroutines stop when the object goes inactive.</summary>
        internal static void Refresh(Behaviour b)
        {
            if (b._destroyed || b.go == null || !b.go.registered) return;
            bool act = b.go.activeInHierarchy;
            if (act && !b.awoken) { b.awoken = true; Call(b, "Awake"); if (b._destroyed) return; act = b.go.activeInHierarchy; }
            bool want = act && b.enabled;
            if (want != b.onEnabled) { b.onEnabled = want; Call(b, want ? "OnEnable" : "OnDisable"); }
            if (!act && b is MonoBehaviour m) m.StopAllCoroutines();
        }

        internal static void Teardown(Behaviour b)
        {
            if (b.onEnabled) { b.onEnabled = false; Call(b, "OnDisable"); }
            if (b is MonoBehaviour m) m.StopAllCoroutines();
            if (b.awoken) Call(b, "OnDestroy");
        }

        /// <summary>Runs a lifecycle method found by name (any visibility, no parameters) on the class or a base.
        /// An IEnumerator Start runs as a coroutine.</summary>
        static void Call(Behaviour b, string method)
        {
            var key = (b.GetType(), method);
            if (!s_methods.TryGetValue(key, out var mi))
            {
                for (Type t = key.Item1; mi == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[key] = mi;
            }
            if (mi == null) return;
            try
            {
                object r = mi.Invoke(b, null);
                if (r is IEnumerator e && b is MonoBehaviour m) m.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }

        static void Guard(Action a) { try { a(); } catch (Exception e) { Report(e); } }
        static void Report(Exception e) { Exceptions.Add(e); Debug.LogException(e); }
    }

    public static class Time
    {
        internal static double s_time, s_unscaledTime;
        internal static float s_delta, s_unscaledDelta;
        public static float deltaTime => s_delta;
        public static float unscaledTime => (float)s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDelta;
        public static float timeScale { get; set; } = 1f;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine("[Info] " + message);
        public static void LogWarning(object message) => Console.Out.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Out.WriteLine("[Error] " + message);
        public static void LogException(Exception e) => Console.Out.WriteLine("[Exception] " + e);
    }

    public static class Application
    {
        public static string persistentDataPath { get { Directory.CreateDirectory(StubEngine.DataFolder); return StubEngine.DataFolder; } }
        public static string dataPath => StubEngine.DataFolder + "/Game_Data";
    }
}
