// Stand-in for Unity's assets (Mesh as plain data, Material as named properties, Shader, textures, image loading): nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }
}

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        DXT1 = 10,
        DXT5 = 12
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public partial class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector4[] _tangents = new Vector4[0];
        private Color[] _colors = new Color[0];
        private Vector2[][] _uvs = new Vector2[8][];
        private List<int[]> _submeshes = new List<int[]> { new int[0] };
        private Bounds _bounds;

        public Mesh()
        {
            name = "";
        }

        public bool isReadable { get; } = true;

        public IndexFormat indexFormat { get; set; }

        public int vertexCount { get { return _vertices.Length; } }

        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set { _vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])_normals.Clone(); }
            // This setter, like those for tangents, colors and uv, takes an array of any length.
            // Unity logs an error and ignores an array whose size differs from vertices.
            set { _normals = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        }

        public Vector4[] tangents
        {
            get { return (Vector4[])_tangents.Clone(); }
            set { _tangents = value == null ? new Vector4[0] : (Vector4[])value.Clone(); }
        }

        public Color[] colors
        {
            get { return (Color[])_colors.Clone(); }
            set { _colors = value == null ? new Color[0] : (Color[])value.Clone(); }
        }

        public Vector2[] uv
        {
            get { return _uvs[0] == null ? new Vector2[0] : (Vector2[])_uvs[0].Clone(); }
            set { _uvs[0] = value == null ? null : (Vector2[])value.Clone(); }
        }

        public int[] triangles
        {
            get { return _submeshes.SelectMany(s => s).ToArray(); }
            set
            {
                // This setter has no multiple-of-3 check, unlike SetTriangles and unlike Unity,
                // which logs that error for this setter too.
                int[] t = value ?? new int[0];
                if (!IndicesFit(t)) return;
                _submeshes = new List<int[]> { (int[])t.Clone() };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get { return _submeshes.Count; }
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (_submeshes.Count > value) _submeshes.RemoveAt(_submeshes.Count - 1);
                while (_submeshes.Count < value) _submeshes.Add(new int[0]);
            }
        }

        public Bounds bounds
        {
            get { return _bounds; }
            set { _bounds = value; }
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= _submeshes.Count)
            {
                Debug.LogError("Failed getting triangles. Submesh index is out of bounds.");
                return new int[0];
            }
            return (int[])_submeshes[submesh].Clone();
        }

        public void SetTriangles(int[] triangles, int submesh) { SetTriangles(triangles, submesh, true); }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= _submeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            int[] t = triangles ?? new int[0];
            if (t.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            if (!IndicesFit(t)) return;
            _submeshes[submesh] = (int[])t.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles?.ToArray(), submesh, true); }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) { SetTriangles(triangles?.ToArray(), submesh, calculateBounds); }

        private bool IndicesFit(int[] t)
        {
            foreach (int i in t)
            {
                if (i < 0 || i >= _vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + t.Length + ", VertexCount: " + _vertices.Length);
                    return false;
                }
            }
            return true;
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices?.ToArray(); }

        public void GetVertices(List<Vector3> outVertices)
        {
            outVertices.Clear();
            outVertices.AddRange(_vertices);
        }

        public void SetNormals(List<Vector3> inNormals) { normals = inNormals?.ToArray(); }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel));
            _uvs[channel] = uvs?.ToArray();
        }

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            if (_uvs[channel] != null) uvs.AddRange(_uvs[channel]);
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                _bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 lo = _vertices[0], hi = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                lo = Vector3.Min(lo, v);
                hi = Vector3.Max(hi, v);
            }
            Bounds b = new Bounds();
            b.SetMinMax(lo, hi);
            _bounds = b;
        }

        // Each face's normal weighted by its area, summed at its corners.
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[_vertices.Length];
            foreach (int[] sub in _submeshes)
            {
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    Vector3 a = _vertices[sub[i]], b = _vertices[sub[i + 1]], c = _vertices[sub[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[sub[i]] += f;
                    n[sub[i + 1]] += f;
                    n[sub[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        public void RecalculateTangents()
        {
            // Every tangent is the fixed value (1, 0, 0, 1). Unity derives tangents from the
            // normals and UV channel 0.
            _tangents = new Vector4[_vertices.Length];
            for (int i = 0; i < _tangents.Length; i++) _tangents[i] = new Vector4(1f, 0f, 0f, 1f);
        }

        public void Clear() { Clear(true); }

        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _tangents = new Vector4[0];
            _colors = new Color[0];
            _uvs = new Vector2[8][];
            for (int i = 0; i < _submeshes.Count; i++) _submeshes[i] = new int[0];
            _bounds = new Bounds();
        }

        public void MarkDynamic() { }

        /// <summary>
        /// This body is empty. Unity sends the data to the GPU and, with markNoLongerReadable true,
        /// drops the CPU copy and makes isReadable false. This stub keeps the arrays, and
        /// isReadable stays true.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        internal override Object MakeCopy()
        {
            Mesh m = (Mesh)MemberwiseClone();
            m._vertices = (Vector3[])_vertices.Clone();
            m._normals = (Vector3[])_normals.Clone();
            m._tangents = (Vector4[])_tangents.Clone();
            m._colors = (Color[])_colors.Clone();
            m._uvs = _uvs.Select(u => u == null ? null : (Vector2[])u.Clone()).ToArray();
            m._submeshes = _submeshes.Select(s => (int[])s.Clone()).ToList();
            return m;
        }
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();

        private Shader(string shaderName)
        {
            name = shaderName;
        }

        // Any name gives a shader of that name; the same name gives the same shader.
        public static Shader Find(string name)
        {
            // Unity returns null for a name that matches no shader, so code that checks for null
            // never meets that case here.
            if (name == null) return null;
            Shader s;
            if (!_shaders.TryGetValue(name, out s) || s == null)
            {
                s = new Shader(name);
                _shaders[name] = s;
            }
            return s;
        }
    }

    public partial class Material : Object
    {
        private static readonly string[] StandardProperties =
        {
            "_Color", "_MainTex", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap", "_BumpMap", "_BumpScale",
            "_OcclusionMap", "_DetailAlbedoMap", "_DetailNormalMap", "_ParallaxMap", "_EmissionColor", "_EmissionMap", "_Cutoff",
            "_SmoothnessTextureChannel", "_Mode"
        };

        // The set properties, in the order they were first set: float, Color or Texture values.
        private List<string> _order = new List<string>();
        private Dictionary<string, object> _props = new Dictionary<string, object>();
        private Dictionary<string, Vector4> _st = new Dictionary<string, Vector4>();
        private List<string> _keywords = new List<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
            renderQueue = 2000;
        }

        public Material(Material source)
        {
            CopyFrom(source);
            name = source.name;
        }

        // Stand-in only: a Standard-shader material of that name.
        public Material(string name) : this(Shader.Find("Standard"))
        {
            this.name = name;
        }

        public Shader shader { get; set; }

        public int renderQueue { get; set; }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public Vector2 mainTextureScale
        {
            get { return GetTextureScale("_MainTex"); }
            set { SetTextureScale("_MainTex", value); }
        }

        public Vector2 mainTextureOffset
        {
            get { return GetTextureOffset("_MainTex"); }
            set { SetTextureOffset("_MainTex", value); }
        }

        public string[] shaderKeywords
        {
            get { return _keywords.ToArray(); }
            set { _keywords = value == null ? new List<string>() : value.Distinct().ToList(); }
        }

        public bool HasProperty(string name)
        {
            // For shaders other than Standard, only properties that have been set count. Unity
            // asks the shader, so a property the shader declares but that was never set is found
            // there and not here.
            return _props.ContainsKey(name) || (shader != null && shader.name == "Standard" && Array.IndexOf(StandardProperties, name) >= 0);
        }

        private void Set(string name, object value)
        {
            if (!_props.ContainsKey(name)) _order.Add(name);
            _props[name] = value;
        }

        private T Get<T>(string name, T fallback)
        {
            object v;
            return _props.TryGetValue(name, out v) && v is T t ? t : fallback;
        }

        public void SetFloat(string name, float value) { Set(name, value); }

        /// <summary>
        /// Unset properties fall back to these fixed numbers. Unity returns the default that the
        /// shader declares.
        /// </summary>
        public float GetFloat(string name)
        {
            float fallback = 0f;
            if (name == "_Glossiness" || name == "_Cutoff") fallback = 0.5f;
            else if (name == "_GlossMapScale" || name == "_BumpScale") fallback = 1f;
            return Get(name, fallback);
        }

        public void SetColor(string name, Color value) { Set(name, value); }

        public Color GetColor(string name)
        {
            return Get(name, name == "_Color" ? Color.white : new Color(0f, 0f, 0f, name == "_EmissionColor" ? 1f : 0f));
        }

        public void SetTexture(string name, Texture value) { Set(name, new TextureSlot(value)); }

        public Texture GetTexture(string name) { return Get<TextureSlot>(name, null)?.Texture; }

        public void SetTextureScale(string name, Vector2 value)
        {
            Vector4 st = GetST(name);
            _st[name] = new Vector4(value.x, value.y, st.z, st.w);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = GetST(name);
            _st[name] = new Vector4(st.x, st.y, value.x, value.y);
        }

        public Vector2 GetTextureScale(string name) { Vector4 st = GetST(name); return new Vector2(st.x, st.y); }

        public Vector2 GetTextureOffset(string name) { Vector4 st = GetST(name); return new Vector2(st.z, st.w); }

        private Vector4 GetST(string name)
        {
            Vector4 st;
            return _st.TryGetValue(name, out st) ? st : new Vector4(1f, 1f, 0f, 0f);
        }

        public void EnableKeyword(string keyword)
        {
            if (!_keywords.Contains(keyword)) _keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }

        public bool IsKeywordEnabled(string keyword) { return _keywords.Contains(keyword); }

        public void CopyPropertiesFromMaterial(Material mat) { CopyFrom(mat); }

        private void CopyFrom(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            _order = new List<string>(source._order);
            _props = new Dictionary<string, object>(source._props);
            _st = new Dictionary<string, Vector4>(source._st);
            _keywords = new List<string>(source._keywords);
        }

        internal override Object MakeCopy()
        {
            Material m = (Material)MemberwiseClone();
            m.CopyFrom(this);
            return m;
        }

        // Stand-in only: the material's name and the properties set on it, for the host's show command.
        public string Describe()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            List<string> parts = new List<string>();
            foreach (string key in _order)
            {
                object v = _props[key];
                string text;
                if (v is float f) text = f.ToString("0.###", c);
                else if (v is TextureSlot slot) text = slot.Texture == null ? "none" : slot.Texture.name;
                else text = v.ToString();
                if (_st.ContainsKey(key)) text += " scale " + GetTextureScale(key) + " offset " + GetTextureOffset(key);
                parts.Add(key + " " + text);
            }
            foreach (string key in _st.Keys)
            {
                if (!_props.ContainsKey(key)) parts.Add(key + " scale " + GetTextureScale(key) + " offset " + GetTextureOffset(key));
            }
            if (_keywords.Count > 0) parts.Add("keywords " + string.Join(" ", _keywords));
            return name + " (" + string.Join(", ", parts) + ")";
        }

        // A texture property set on her, null included, told apart from one never set.
        private sealed class TextureSlot
        {
            public readonly Texture Texture;

            public TextureSlot(Texture texture) { Texture = texture; }
        }
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            name = "";
            this.width = width;
            this.height = height;
            format = textureFormat;
            mipmapCount = mipChain ? Mips(width, height) : 1;
        }

        // A full chain down to one pixel.
        internal static int Mips(int width, int height) { return 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)); }

        public TextureFormat format { get; internal set; }
        public int mipmapCount { get; internal set; }
        public bool isReadable { get; internal set; } = true;

        public void Apply() { Apply(true, false); }

        public void Apply(bool updateMipmaps) { Apply(updateMipmaps, false); }

        /// <summary>
        /// Only the readable flag changes. Unity also uploads the pixels to the GPU and, with
        /// updateMipmaps, rebuilds the mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }

        // Reads the picture's size from a PNG's IHDR or a JPEG's SOF marker; nothing else is accepted.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // No pixels are decoded; only the size, format, mip count and readable flag change.
            // Unity fills the texture with the decoded image.
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            int w, h;
            TextureFormat f;
            if (PngSize(data, out w, out h)) f = TextureFormat.RGBA32;
            else if (JpegSize(data, out w, out h)) f = TextureFormat.RGB24;
            else return false;
            tex.width = w;
            tex.height = h;
            tex.format = f;
            if (tex.mipmapCount > 1) tex.mipmapCount = Texture2D.Mips(w, h);
            tex.isReadable = !markNonReadable;
            return true;
        }

        internal static int BigEndian(byte[] d, int at, int bytes)
        {
            int v = 0;
            for (int i = 0; i < bytes; i++) v = (v << 8) | d[at + i];
            return v;
        }

        private static bool PngSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (d == null || d.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (d[i] != sig[i]) return false;
            if (d[12] != 'I' || d[13] != 'H' || d[14] != 'D' || d[15] != 'R') return false;
            w = BigEndian(d, 16, 4);
            h = BigEndian(d, 20, 4);
            return w > 0 && h > 0;
        }

        private static bool JpegSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d == null || d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int p = 2;
            while (p + 3 < d.Length)
            {
                if (d[p] != 0xFF) return false;
                byte marker = d[p + 1];
                if (marker == 0xFF)
                {
                    p++;
                    continue;
                }
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                {
                    p += 2;
                    continue;
                }
                if (marker == 0xD9 || marker == 0xDA) return false;
                int len = BigEndian(d, p + 2, 2);
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof)
                {
                    if (p + 8 >= d.Length) return false;
                    h = BigEndian(d, p + 5, 2);
                    w = BigEndian(d, p + 7, 2);
                    return w > 0 && h > 0;
                }
                p += 2 + len;
            }
            return false;
        }
    }
}
