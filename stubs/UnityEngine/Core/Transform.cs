// Stand-in for UnityEngine.Transform: parent/child hierarchy with local and world position, rotation and scale.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal List<Transform> kids = new List<Transform>();
        protected internal Transform() { }

        /// <summary>
        /// Read-only here, while in Unity setting parent works like SetParent with the world
        /// position kept.
        /// </summary>
        public Transform parent { get => _parent; }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => kids.Count;
        public Transform GetChild(int index) => kids[index];
        /// <summary>A child by name, or by a path such as "a/b".</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var k in t.kids) if (k.name == part) { next = k; break; }
                if ((t = next) == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position { get => _parent == null ? lp : _parent.TransformPoint(lp); set => lp = _parent == null ? value : _parent.InverseTransformPoint(value); }
        public Quaternion rotation { get => _parent == null ? lr : _parent.rotation * lr; set => lr = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; }
        /// <summary>World scale as the product of the local scales (ignoring skew from rotated parents).</summary>
        public Vector3 lossyScale => _parent == null ? ls : Vector3.Scale(_parent.lossyScale, ls);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p) { var q = lp + lr * Vector3.Scale(ls, p); return _parent == null ? q : _parent.TransformPoint(q); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(lr) * (p - lp), ls);
        }
        static Vector3 Div(Vector3 a, Vector3 s) => new Vector3(s.x == 0 ? 0 : a.x / s.x, s.y == 0 ? 0 : a.y / s.y, s.z == 0 ? 0 : a.z / s.z);

        /// <summary>Moves this under p (null = the scene root), at the end of p's children. With worldPositionStays the
        /// world pose is kept, else the local one. Objects whose activity changes get OnEnable / OnDisable.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p != null && p.IsChildOf(this)) { Debug.LogError("SetParent: the new parent is a child of " + name); return; }
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            _parent?.kids.Remove(this);
            _parent = p;
            p?.kids.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                ls = p == null ? ws : Div(ws, p.lossyScale);
            }
            if (go != null && go.registered) StubEngine.Refresh(go);
        }
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.kids.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // Root transforms keep no order here, so this does nothing and GetSiblingIndex gives 0
            // for them, while Unity orders scene roots.
            if (_parent == null) return;
            var l = _parent.kids; l.Remove(this);
            l.Insert(Mathf.Clamp(index, 0, l.Count), this);
        }
    }
}
