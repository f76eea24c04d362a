// Stand-in for Unity's scene components: Camera, colliders and Physics.RaycastAll, joints, renderers and MeshFilter.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        /// <summary>
        /// This is always the full screen size here, while Unity uses the camera's viewport rect.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera main
        {
            get
            {
                foreach (var g in StubEngine.live) if (g.activeInHierarchy) foreach (var c in g.comps) if (c is Camera cam && cam.enabled && !cam._destroyed) return cam;
                return null;
            }
        }
        /// <summary>Perspective projection onto the screen with a 60 degree vertical field of view; z is the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            // The 60 degrees is fixed here: no fieldOfView or orthographic setting is consulted,
            // as Unity does.
            float h = p.z * (float)Math.Tan(30f * Mathf.Deg2Rad);
            float aspect = (float)pixelWidth / pixelHeight;
            if (h == 0) h = 1e-6f;
            return new Vector3((p.x / (h * aspect) + 1) / 2 * pixelWidth, (p.y / h + 1) / 2 * pixelHeight, p.z);
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider collider { get; set; }
    }

    public class Collider : Component
    {
        /// <summary>
        /// Always true and read-only here, while Unity lets enabled be set to turn the collider
        /// off.
        /// </summary>
        public bool enabled { get; } = true;
        public bool isTrigger { get; set; }
        /// <summary>The world-space box the collider fills (rotation ignored).</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal Bounds Box(Vector3 center, Vector3 size)
        {
            Vector3 s = transform.lossyScale;
            return new Bounds(transform.TransformPoint(center), Vector3.Scale(size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))));
        }
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Box(center, size);
    }
    /// <summary>
    /// With no bounds override, its bounds is a zero-size box at the transform position, and
    /// RaycastAll never hits it, unlike Unity.
    /// </summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float height { get; set; } = 2f;
    }

    public static class Physics
    {
        /// <summary>Every enabled BoxCollider on an active object whose box the ray enters within maxDistance (unsorted, as in Unity).</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (var g in StubEngine.live.ToArray())
            {
                if (!g.activeInHierarchy || (layerMask & (1 << g.layer)) == 0) continue;
                // The reported normal is the reversed ray direction, not the normal of the face
                // hit as in Unity.
                foreach (var c in g.comps)
                    if (c is BoxCollider box && box.enabled && !box._destroyed && !(box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                        && box.bounds.IntersectRay(origin, dir, out float d) && d <= maxDistance)
                        hits.Add(new RaycastHit { point = origin + dir * d, collider = box, normal = -dir });
            }
            return hits.ToArray();
        }
    }

    public class Joint : Component
    {
        public Vector3 connectedAnchor { get; set; }
    }
    public class FixedJoint : Joint { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        Material[] _materials = new Material[0];
        [NonSerialized] List<Material> _own = new List<Material>();
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>The world box of the MeshFilter's mesh (its eight corners moved by the transform).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Bounds lb = m.bounds, b = new Bounds(transform.TransformPoint(lb.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? lb.min.x : lb.max.x, (i & 2) == 0 ? lb.min.y : lb.max.y, (i & 4) == 0 ? lb.min.z : lb.max.z)));
                return b;
            }
        }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        /// <summary>This renderer's own copy of the first material, made on first use.</summary>
        public Material material { get => Own(0); }
        Material Own(int i)
        {
            if (i >= _materials.Length || _materials[i] == null) return null;
            if (!_own.Contains(_materials[i])) { var m = new Material(_materials[i]); m.name = _materials[i].name + " (Instance)"; _own.Add(m); _materials[i] = m; }
            return _materials[i];
        }
    }
    public class MeshRenderer : Renderer { }
}

namespace UnityEngine.Rendering
{
    public enum RenderQueue { Geometry = 2000, AlphaTest = 2450 }
    public enum ShadowCastingMode { Off, On }
}
