// Stand-in for the Unity engine's shaders, materials, textures and sprites (UnityEngine.dll); not the real engine. Nothing is drawn.
using UnityEngine.Rendering;
namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new();
        static readonly Dictionary<string, int> s_ids = new();
        static readonly List<string> s_names = new();
        public int renderQueue { get; set; } = 2000;
        public bool isSupported => true;
        /// <summary>
        /// Any non-empty name yields a shader, created and cached on first use; Unity returns null
        /// for a name it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out var s) || !s) s_shaders[name] = s = new Shader { name = name, hideFlags = HideFlags.DontSave };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out var id)) { s_ids[name] = id = s_names.Count; s_names.Add(name); }
            return id;
        }
        internal static string IDToName(int id) => id >= 0 && id < s_names.Count ? s_names[id] : null;
    }

    public class Material : Object
    {
        Shader m_shader;
        Dictionary<int, float> m_floats = new();
        Dictionary<int, Vector4> m_vectors = new();
        Dictionary<int, Texture> m_textures = new();
        HashSet<string> m_keywords = new();
        Dictionary<string, string> m_tags = new();
        int m_renderQueue = -1;
        public Material(Shader shader) { m_shader = shader; }
        public Material(Material source) { name = source.name; CopyFrom(source); }
        void CopyFrom(Material s)
        {
            m_shader = s.m_shader; m_renderQueue = s.m_renderQueue;
            m_floats = new(s.m_floats); m_vectors = new(s.m_vectors); m_textures = new(s.m_textures); m_keywords = new(s.m_keywords); m_tags = new(s.m_tags);
        }
        internal override Object CloneAsset() { var m = (Material)MemberwiseCloneObject(); m.CopyFrom(this); return m; }
        public Shader shader { get => m_shader; set => m_shader = value; }
        public int renderQueue { get => m_renderQueue >= 0 ? m_renderQueue : m_shader ? m_shader.renderQueue : 2000; set => m_renderQueue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public string[] shaderKeywords { get => m_keywords.ToArray(); set => m_keywords = new(value ?? Array.Empty<string>()); }
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) m_tags.Remove(tag); else m_tags[tag] = val; }
        /// <summary>
        /// Only override tags set on this material are read and searchFallbacks is ignored; Unity
        /// also reads the shader's own tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => m_tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");
        /// <summary>
        /// Only properties set on this material count, and unset getters below give 0, default or
        /// null; Unity answers from the shader's declared properties and their defaults.
        /// </summary>
        public bool HasProperty(int id) => m_floats.ContainsKey(id) || m_vectors.ContainsKey(id) || m_textures.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetFloat(int id, float v) => m_floats[id] = v;
        public void SetFloat(string name, float v) => SetFloat(Shader.PropertyToID(name), v);
        public float GetFloat(int id) => m_floats.TryGetValue(id, out var v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetVector(int id, Vector4 v) => m_vectors[id] = v;
        public void SetVector(string name, Vector4 v) => SetVector(Shader.PropertyToID(name), v);
        public Vector4 GetVector(int id) => m_vectors.TryGetValue(id, out var v) ? v : default;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetColor(int id, Color c) => SetVector(id, c);
        public void SetColor(string name, Color c) => SetVector(name, c);
        public Color GetColor(string name) => GetVector(name);
        public void SetTexture(int id, Texture t) => m_textures[id] = t;
        public void SetTexture(string name, Texture t) => SetTexture(Shader.PropertyToID(name), t);
        public Texture GetTexture(int id) => m_textures.TryGetValue(id, out var t) ? t : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        /// <summary>
        /// Lists only textures set on this material, where Unity lists the shader's texture
        /// properties.
        /// </summary>
        public string[] GetTexturePropertyNames() => m_textures.Keys.Select(Shader.IDToName).ToArray();
        Vector4 ST(string name) => m_vectors.TryGetValue(Shader.PropertyToID(name + "_ST"), out var v) ? v : new Vector4(1f, 1f, 0f, 0f);
        public Vector2 GetTextureScale(string name) { var v = ST(name); return new Vector2(v.x, v.y); }
        public Vector2 GetTextureOffset(string name) { var v = ST(name); return new Vector2(v.z, v.w); }
        public void SetTextureScale(string name, Vector2 s) { var v = ST(name); SetVector(name + "_ST", new Vector4(s.x, s.y, v.z, v.w)); }
        public void SetTextureOffset(string name, Vector2 o) { var v = ST(name); SetVector(name + "_ST", new Vector4(v.x, v.y, o.x, o.y)); }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> m_values = new();
        public void Clear() => m_values.Clear();
        public void SetFloat(int id, float v) => m_values[id] = v;
        public void SetFloat(string name, float v) => SetFloat(Shader.PropertyToID(name), v);
        public float GetFloat(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out var v) && v is float f ? f : 0f;
        public void SetVector(int id, Vector4 v) => m_values[id] = v;
        public void SetVector(string name, Vector4 v) => SetVector(Shader.PropertyToID(name), v);
        public Vector4 GetVector(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out var v) && v is Vector4 f ? f : default;
        public void SetColor(string name, Color c) => SetVector(name, c);
        public Color GetColor(string name) => GetVector(name);
        public void SetTexture(int id, Texture t) => m_values[id] = t;
        public void SetTexture(string name, Texture t) => SetTexture(Shader.PropertyToID(name), t);
        internal void CopyTo(MaterialPropertyBlock o) { o.m_values.Clear(); foreach (var kv in m_values) o.m_values[kv.Key] = kv.Value; }
    }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = wrapModeW = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        internal Color[] m_pixels = Array.Empty<Color>();
        internal Color Sample(int x, int y) => m_pixels.Length == 0 ? default : m_pixels[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)];
        internal override Object CloneAsset() { var t = (Texture)MemberwiseCloneObject(); t.m_pixels = (Color[])m_pixels.Clone(); return t; }
    }

    public sealed class Texture2D : Texture
    {
        bool m_readable = true;
        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; } = 1;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat; Reinitialize(width, height);
            if (mipChain) mipmapCount = 1 + (int)Mathf.Log(Mathf.Max(Mathf.Max(width, height), 1), 2f);
        }
        public bool isReadable => m_readable;
        public bool Reinitialize(int width, int height) { m_width = Math.Max(width, 1); m_height = Math.Max(height, 1); m_pixels = new Color[m_width * m_height]; return true; }
        void CheckReadable() { if (!m_readable) throw new UnityException($"Texture '{name}' is not readable."); }
        public void SetPixel(int x, int y, Color c) { CheckReadable(); if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = c; }
        /// <summary>
        /// Coordinates outside the texture are always clamped, whatever wrapMode holds.
        /// </summary>
        public Color GetPixel(int x, int y) { CheckReadable(); return Sample(x, y); }
        public void SetPixels(Color[] colors) { CheckReadable(); Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length)); }
        public Color[] GetPixels() { CheckReadable(); return (Color[])m_pixels.Clone(); }
        public Color32[] GetPixels32() => GetPixels().Select(c => (Color32)c).ToArray();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) m_readable = false; }
        /// <summary>
        /// Reads from the active render texture's stored pixels, giving default colours when none
        /// is active; Unity reads from the screen in that case.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, rt ? rt.Sample((int)source.x + x, (int)source.y + y) : default);
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; }
        public int depth { get; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            m_width = width; m_height = height; this.depth = depth; this.format = format; m_pixels = new Color[width * height];
        }
        /// <summary>
        /// Always makes a new texture with zeroed pixels, while Unity reuses pooled ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => new(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies by nearest pixel with no shader or filtering, and does nothing when dest is null,
        /// where Unity draws to the screen.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null || source == null) return;
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.m_pixels[y * dest.width + x] = source.Sample(x * source.width / dest.width, y * source.height / dest.height);
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Reads only the width and height from the header and resizes the texture, leaving every
        /// pixel at default; Unity decodes the image's pixels.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (tex == null || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig) || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int Be(int o) => (data[o] << 24) | (data[o + 1] << 16) | (data[o + 2] << 8) | data[o + 3];
            tex.Reinitialize(Be(16), Be(20));
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new() { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border, name = texture ? texture.name : "" };
    }
    public enum SpriteMeshType { FullRect, Tight }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }
}
