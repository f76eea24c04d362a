// Stand-in for UnityEngine.Object: identity, null-on-destroy, Destroy, Instantiate and the Find* searches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }

#pragma warning disable 660, 661, SYSLIB0050
    public class Object
    {
        [NonSerialized] internal bool _destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static bool operator ==(Object a, Object b) { bool la = Alive(a), lb = Alive(b); return la && lb ? ReferenceEquals(a, b) : la == lb; }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        /// <summary>Destroyed at the end of the current (or next) frame step.</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (Alive(obj)) StubEngine.pending.Add((obj, t > 0 ? Time.s_time + t : 0)); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.DestroyNow(); }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which marks the root object so it survives
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        internal virtual void DestroyNow() => _destroyed = true;
        /// <summary>A copy of a plain object (not a GameObject or component).</summary>
        internal virtual Object CloneObject() { var o = (Object)MemberwiseClone(); return o; }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Copy(original, null, true, (position, rotation));

        static Object Copy(Object original, Transform parent, bool stays, (Vector3, Quaternion)? pose)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            // This is a shallow MemberwiseClone. No constructor runs, so a cloned ScriptableObject
            // is not added to loaded, and Resources.FindObjectsOfTypeAll skips it. Arrays and
            // lists stay shared with the original, whereas Unity instantiates a serialized deep
            // copy.
            if (src == null) { var c = original.CloneObject(); c.name = original.name + "(Clone)"; return c; }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var made = new List<GameObject>();
            GameObject root = Build(src, map, made);
            root.name = src.name + "(Clone)";
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component oc) CopyFields(oc, pair.Value, oc.GetType(), map);
            Transform t = root.transform;
            if (pose.HasValue)
            {
                t.SetParent(parent, false);
                t.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2);
            }
            else if (parent != null && stays) { Vector3 p = src.transform.position; Quaternion r = src.transform.rotation; t.SetParent(parent, false); t.SetPositionAndRotation(p, r); }
            else t.SetParent(parent, false);
            foreach (var g in made) StubEngine.Register(g);
            StubEngine.Refresh(root);
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject Build(GameObject src, Dictionary<object, object> map, List<GameObject> made)
        {
            var g = new GameObject(src.name, true) { hideFlags = src.hideFlags, layer = src.layer, tag = src.tag };
            g._active = src._active;
            map[src] = g; made.Add(g);
            foreach (var c in src.comps)
            {
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.go = g; g.comps.Add(nc); map[c] = nc;
            }
            foreach (var k in src.transform.kids)
            {
                var kg = Build(k.gameObject, map, made);
                kg.transform._parent = g.transform; g.transform.kids.Add(kg.transform);
            }
            return g;
        }

        /// <summary>Every instance field except [NonSerialized] ones (the engine's own bookkeeping).</summary>
        static void CopyFields(object from, object to, Type t, Dictionary<object, object> map)
        {
            // Private fields are copied too unless marked [NonSerialized]. Unity copies only
            // serialized fields (public or [SerializeField]) and leaves the rest at the new
            // object's initial values.
            for (; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) f.SetValue(to, CopyValue(f.GetValue(from), f.GetValue(to), map));
        }

        /// <summary>Engine objects inside the copied hierarchy map to their copies; arrays, lists, dictionaries and
        /// [Serializable] classes are copied. Other objects keep what the copy's constructor gave them, else are shared.</summary>
        static object CopyValue(object v, object fresh, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (map.TryGetValue(v, out var known)) return known;
            Type t = v.GetType();
            if (v is Object || v is Delegate || v is MemberInfo) return v;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length); map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), null, map), i);
                return na;
            }
            if (t.IsGenericType && (v is IList || v is IDictionary))
            {
                object n = Activator.CreateInstance(t); map[v] = n;
                if (v is IList l) foreach (var e in l) ((IList)n).Add(CopyValue(e, null, map));
                else foreach (DictionaryEntry e in (IDictionary)v) ((IDictionary)n)[CopyValue(e.Key, null, map)] = CopyValue(e.Value, null, map);
                return n;
            }
            if ((t.Attributes & TypeAttributes.Serializable) == 0 || t.Namespace != null && t.Namespace.StartsWith("System")) return fresh ?? v;
            object o = s_clone.Invoke(v, null); map[v] = o;
            CopyFields(v, o, t, map);
            return o;
        }
        static readonly MethodInfo s_clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object { var all = FindObjectsByType<T>(inactive); return all.Length > 0 ? all[0] : null; }
        /// <summary>GameObjects, or components of GameObjects, that are alive (active ones only unless inactive is Include).</summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive) where T : Object
        {
            var res = new List<T>();
            foreach (var g in StubEngine.live.ToArray())
            {
                if (g._destroyed || inactive == FindObjectsInactive.Exclude && !g.activeInHierarchy) continue;
                if (g is T tg) res.Add(tg);
                foreach (var c in g.comps) if (c is T tc && !c._destroyed) res.Add(tc);
            }
            return res.ToArray();
        }
    }
#pragma warning restore 660, 661, SYSLIB0050

    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> loaded = new List<ScriptableObject>();
        protected ScriptableObject() { loaded.Add(this); }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public static class Resources
    {
        /// <summary>Every loaded object of the type: scene objects, inactive ones included, and assets such as fonts.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var res = new List<T>(Object.FindObjectsByType<T>(FindObjectsInactive.Include));
            // Other loaded objects, such as materials, meshes or textures, are not found here,
            // unlike Unity.
            foreach (var a in ScriptableObject.loaded) if (a is T t && !a._destroyed) res.Add(t);
            return res.ToArray();
        }
    }
}
