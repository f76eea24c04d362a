// Stand-in for Unity's asset types: Mesh, Material, Shader, Texture, Texture2D and ImageConversion (PNG size only; no pixels decoded).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Point, Bilinear }
    [Flags] public enum MaterialGlobalIlluminationFlags { EmissiveIsBlack = 4 }

    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        readonly List<int[]> _subs = new List<int[]> { new int[0] };
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        /// <summary>
        /// uv and normals hand back the stored array itself, so writing into it changes the mesh;
        /// Unity's getters return a copy.
        /// </summary>
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }
        public int subMeshCount
        {
            get => _subs.Count;
            set { while (_subs.Count < value) _subs.Add(new int[0]); if (value >= 0 && _subs.Count > value) _subs.RemoveRange(value, _subs.Count - value); }
        }
        public int[] triangles { get { var l = new List<int>(); foreach (var s in _subs) l.AddRange(s); return l.ToArray(); } set { subMeshCount = 1; SetTriangles(value, 0); } }
        /// <summary>Sets a submesh's triangles and, like Unity, recomputes the bounds.</summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= _subs.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            foreach (int i in triangles) if (i < 0 || i >= _vertices.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            _subs[submesh] = (int[])triangles.Clone();
            RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => (int[])_subs[submesh].Clone();
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>Each vertex gets the normalised sum of the face normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var s in _subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(_vertices[s[i + 1]] - _vertices[s[i]], _vertices[s[i + 2]] - _vertices[s[i]]).normalized;
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        internal override Object CloneObject()
        {
            var m = new Mesh { _vertices = _vertices, uv = uv, normals = normals, bounds = bounds };
            m._subs.Clear(); m._subs.AddRange(_subs);
            return m;
        }
    }

    public sealed class Shader : Object
    {
        static readonly string[] Lit = { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap", "_BumpScale", "_BumpMap",
            "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap",
            "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" };
        static readonly Dictionary<string, Shader> s_known = new Dictionary<string, Shader>
        {
            ["Standard"] = new Shader("Standard", Lit),
            ["Unlit/Texture"] = new Shader("Unlit/Texture", "_MainTex"),
            ["Unlit/Color"] = new Shader("Unlit/Color", "_Color"),
            ["Sprites/Default"] = new Shader("Sprites/Default", "_MainTex", "_Color"),
            ["UI/Default"] = new Shader("UI/Default", "_MainTex", "_Color"),
            ["Legacy Shaders/Diffuse"] = new Shader("Legacy Shaders/Diffuse", "_Color", "_MainTex"),
        };
        internal readonly HashSet<string> props;
        /// <summary>Stand-in only: a shader with the given property names (Shader.Find does not know it).</summary>
        public Shader(string name, params string[] properties) { this.name = name; props = new HashSet<string>(properties); }
        /// <summary>
        /// Only the six names in s_known are found and any other name gives null, whereas Unity's
        /// Shader.Find finds any shader included in the build.
        /// </summary>
        public static Shader Find(string name) => name != null && s_known.TryGetValue(name, out var s) ? s : null;
        /// <summary>
        /// Every shader reports the Geometry queue here; in Unity a shader declares its own queue,
        /// and Sprites/Default and UI/Default use the Transparent queue.
        /// </summary>
        public int renderQueue => (int)Rendering.RenderQueue.Geometry;
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector2> _offsets = new Dictionary<string, Vector2>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        int _queue = -1;
        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; _queue = source._queue; globalIlluminationFlags = source.globalIlluminationFlags;
            foreach (var p in source._floats) _floats[p.Key] = p.Value;
            foreach (var p in source._colors) _colors[p.Key] = p.Value;
            foreach (var p in source._textures) _textures[p.Key] = p.Value;
            foreach (var p in source._offsets) _offsets[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
        }
        internal override Object CloneObject() => new Material(this);
        public Shader shader { get; set; }
        /// <summary>The shader's own queue unless one was set.</summary>
        public int renderQueue { get => _queue >= 0 ? _queue : shader != null ? shader.renderQueue : 2000; set => _queue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>True when the shader declares the property.</summary>
        public bool HasProperty(string name) => shader != null && shader.props.Contains(name);
        /// <summary>
        /// A float never set on this material reads as 0, whereas Unity gives the shader's default
        /// value for that property.
        /// </summary>
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var v) ? v : null;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public void SetTextureOffset(string name, Vector2 value) => _offsets[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        internal int w, h;
        public virtual int width { get => w; }
        public virtual int height { get => h; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;
        static Texture2D s_white;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored here.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }
        internal void Resize(int width, int height) { w = width; h = height; _pixels = new Color[width * height]; }
        public static Texture2D whiteTexture => s_white ??= Solid(Color.white);
        static Texture2D Solid(Color c) { var t = new Texture2D(4, 4) { name = "Default" }; for (int i = 0; i < 16; i++) t._pixels[i] = c; return t; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) _pixels[y * w + x] = color; }
        /// <summary>
        /// Apply does nothing here; in Unity it uploads the pixel data to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        internal override Object CloneObject() { var t = (Texture2D)base.CloneObject(); t._pixels = (Color[])_pixels.Clone(); return t; }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the size from a PNG's IHDR chunk (pixels are left blank); anything that is not a PNG gives false.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Only PNG is read here, so JPG data gives false, while Unity's LoadImage also decodes
            // JPG.
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (width <= 0 || height <= 0) return false;
            tex.Resize(width, height);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }
}
