// Stand-in for UnityEngine.GameObject, Component, Behaviour and MonoBehaviour (with coroutines).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> comps = new List<Component>();
        [NonSerialized] internal bool _active = true, registered;
        /// <summary>
        /// layer takes any int here; Unity accepts only 0 to 31 and logs an error otherwise.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is taken as a tag here, unlike Unity, which throws when the tag is not
        /// defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            comps.Add(new Transform { go = this });
            StubEngine.Register(this);
            if (components != null) foreach (var t in components) AddComponent(t);
        }
        /// <summary>An empty shell that Instantiate fills in.</summary>
        internal GameObject(string name, bool shell) { this.name = name; }

        public Transform transform => (Transform)comps[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => !_destroyed && _active && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (_active == value) return; _active = value; StubEngine.Refresh(this); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>Adds the component and runs its Awake and OnEnable when the object is active. A Transform type
        /// (RectTransform) replaces the object's Transform, keeping its place in the hierarchy.</summary>
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                Transform old = transform;
                if (type.IsInstanceOfType(old)) return old;
                var nt = (Transform)Activator.CreateInstance(type, true);
                nt.go = this; nt.lp = old.lp; nt.lr = old.lr; nt.ls = old.ls; nt._parent = old._parent;
                if (old._parent != null) old._parent.kids[old._parent.kids.IndexOf(old)] = nt;
                foreach (var k in old.kids) { k._parent = nt; nt.kids.Add(k); }
                old.kids.Clear(); old._parent = null; old._destroyed = true;
                comps[0] = nt;
                return nt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this; comps.Add(c);
            if (c is Behaviour b) StubEngine.Refresh(b);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in comps) if (c is T t && !c._destroyed) return t; return default; }
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in comps) if (c is T t && !c._destroyed) l.Add(t); return l.ToArray(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<T>(); Collect(this, includeInactive, l); return l.ToArray(); }
 void Collect<T>(GameObject g, bool inactive, List<T> l)
        {
            if (!inactive && !g.activeInHierarchy) return;
            foreach (var c in g.comps) if (c is T t && !c._destroyed) l.Add(t);
            foreach (var k in g.transform.kids.ToArray()) Collect(k.gameObject, inactive, l);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            foreach (var k in transform.kids.ToArray()) k.gameObject.DestroyNow();
            foreach (var c in comps.ToArray()) if (c is Behaviour b) StubEngine.Teardown(b);
            foreach (var c in comps) c._destroyed = true;
            _destroyed = true;
            transform._parent?.kids.Remove(transform);
            transform._parent = null;
            StubEngine.live.Remove(this); registered = false;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name; set { if (go != null) go.name = value; } }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        internal override void DestroyNow()
        {
            // Destroying a Transform is silently ignored here; Unity logs an error for it.
            if (_destroyed || this is Transform) return;
            if (this is Behaviour b) StubEngine.Teardown(b);
            _destroyed = true;
            go?.comps.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        [NonSerialized] internal bool awoken, started, onEnabled;
        /// <summary>Toggling it on an active object runs OnEnable / OnDisable.</summary>
        public bool enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; StubEngine.Refresh(this); } }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }

    /// <summary>A running coroutine: a stack of enumerators (nested IEnumerators run inside it).</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal double until;
        internal int nextFrame;
        internal Coroutine waitFor, waiter;
        internal bool Ready => !done && waitFor == null && Time.s_time >= until && StubEngine.Frame >= nextFrame;
        internal void Advance()
        {
            waitFor = null;
            while (stack.Count > 0)
            {
                var e = stack.Peek();
                if (!e.MoveNext()) { stack.Pop(); continue; }
                object y = e.Current;
                if (y is IEnumerator ie) { stack.Push(ie); continue; }
                nextFrame = StubEngine.Frame + 1;
                if (y is WaitForSeconds w) until = Time.s_time + w.seconds;
                else if (y is Coroutine c && !c.done) { waitFor = c; c.waiter = this; }
                return;
            }
            done = true;
            // the routine waiting on this one carries on at once, as in Unity
            if (waiter != null && !waiter.done) waiter.Advance();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal List<Coroutine> routines = new List<Coroutine>();
        /// <summary>Runs the routine up to its first yield now; the frame step carries it on.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (go == null || !go.activeInHierarchy || _destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine();
            c.stack.Push(routine);
            routines.Add(c);
            c.Advance();
            if (c.done) routines.Remove(c);
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in routines) c.done = true; routines.Clear(); }
    }
}
