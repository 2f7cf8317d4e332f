// Stand-in for the Unity engine's rendering state and resources: shaders, materials, meshes, renderers, lights,
// render settings, textures (with a real PNG encoder) and Resources.Load, written from the game's callers.
// It renders nothing; it keeps what the game sets and reads back.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Keeps the rendering state and resources the game sets so they can be read back, drawing
    /// nothing: materials hold property values in a dictionary and fall back to Standard-shader
    /// defaults, meshes keep their vertices and derive bounds that Renderer.bounds turns into a
    /// world box, textures keep one RGBA pixel array that EncodeToPNG writes out as a PNG, and
    /// Resources.Load builds materials and clips from files under the source folder.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum AmbientMode { Skybox = 0, Trilight = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public enum FogMode { ExponentialSquared = 3 }
    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Soft = 2 }
    public enum MaterialGlobalIlluminationFlags { RealtimeEmissive = 1, EmissiveIsBlack = 4 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum CubemapFace { PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();

        /// <summary>Every shader name is found: the stand-in has no shader library to miss.</summary>
        public static Shader Find(string name)
        {
            // Unity returns null for a name it cannot find; here an unknown name is created on
            // first use and cached, so a null check on the result never fires.
            if (!_shaders.TryGetValue(name, out var s)) _shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        // The Standard shader's properties and their defaults.
        static readonly Dictionary<string, object> StandardDefaults = new Dictionary<string, object>
        {
            { "_Color", Color.white }, { "_EmissionColor", Color.black }, { "_MainTex", null }, { "_EmissionMap", null },
            { "_BumpMap", null }, { "_MetallicGlossMap", null }, { "_OcclusionMap", null },
            { "_Metallic", 0f }, { "_Glossiness", 0.5f }, { "_GlossMapScale", 1f }, { "_BumpScale", 1f },
            { "_OcclusionStrength", 1f }, { "_Cutoff", 0.5f }, { "_Mode", 0f }, { "_SrcBlend", 1f },
            { "_DstBlend", 0f }, { "_ZWrite", 1f },
        };

        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public Vector2 mainTextureScale = Vector2.one;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            globalIlluminationFlags = source.globalIlluminationFlags;
            mainTextureScale = source.mainTextureScale;
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }

        bool Standard { get { return shader != null && shader.name == "Standard"; } }

        public bool HasProperty(string property)
        {
            return _props.ContainsKey(property) || (Standard && StandardDefaults.ContainsKey(property));
        }

        T Get<T>(string property)
        {
            if (_props.TryGetValue(property, out var v) && v is T t) return t;
            if (Standard && StandardDefaults.TryGetValue(property, out v) && v is T d) return d;
            return default(T);
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { set { SetTexture("_MainTex", value); } }

        public void SetFloat(string property, float value) { _props[property] = value; }
        public void SetColor(string property, Color value) { _props[property] = value; }
        public Color GetColor(string property) { return Get<Color>(property); }
        public void SetTexture(string property, Texture value) { _props[property] = value; }

        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }

        /// <summary>Reads a .mat placeholder: a line "shader: NAME" (the Standard shader when absent).</summary>
        internal static Material FromFile(string path)
        {
            string shaderName = "Standard";
            foreach (var line in File.ReadAllLines(path))
                if (line.StartsWith("shader:")) shaderName = line.Substring(7).Trim();
            return new Material(Shader.Find(shaderName)) { name = Path.GetFileNameWithoutExtension(path) };
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) { _colors[name] = value; }
        public void Clear() { _colors.Clear(); }
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;

        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); }
        }
        /// <summary>
        /// The triangle setter, SetUVs and SetTriangles discard their data, unlike Unity, which
        /// stores it on the mesh; only vertices and the bounds derived from them are kept.
        /// </summary>
        public int[] triangles { set { } }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetTriangles(List<int> inTriangles, int submesh) { }

        /// <summary>Nothing reads normals without a renderer.</summary>
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        readonly Dictionary<string, Color> _block = new Dictionary<string, Color>();
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;

        /// <summary>World-space box around the mesh of this object's MeshFilter.</summary>
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                Bounds local = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 mn = local.min, mx = local.max;
                var b = new Bounds(m.MultiplyPoint3x4(mn), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
                return b;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties._colors.Clear();
            foreach (var kv in _block) properties._colors[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block.Clear();
            if (properties != null) foreach (var kv in properties._colors) _block[kv.Key] = kv.Value;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public class Collider : Component { }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
        public float shadowStrength = 1f;
    }

    public static class RenderSettings
    {
        public static Material skybox;
        public static bool fog;
        public static FogMode fogMode = FogMode.ExponentialSquared;
        public static Color fogColor = Color.gray;
        public static float fogDensity = 0.01f;
        public static Rendering.AmbientMode ambientMode;
        public static Color ambientSkyColor, ambientEquatorColor, ambientGroundColor;
    }

    // ---------------------------------------------------------------- textures

    public class Texture : Object
    {
        public virtual int width { get; internal set; }
        public virtual int height { get; internal set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        readonly Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// textureFormat and mipChain are ignored and a single level of Color32 pixels is kept,
        /// whereas Unity allocates the mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && x < width && y >= 0 && y < height) _pixels[y * width + x] = color; }
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, _pixels, _pixels.Length); }

        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Reads from RenderTexture.active: what its camera rendered, i.e. that camera's background colour.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            Color32 c = rt != null ? (Color32)rt._content : new Color32(0, 0, 0, 255);
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, c);
        }

        /// <summary>A real 8-bit RGBA PNG: zlib-compressed rows (top row first), a CRC-32 for every chunk.</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + width * 4];
                for (int y = height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < width; x++)
                    {
                        Color32 p = _pixels[y * width + x];
                        row[1 + x * 4] = p.r; row[2 + x * 4] = p.g; row[3 + x * 4] = p.b; row[4 + x * 4] = p.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, (uint)width);
            BigEndian(ihdr, 4, (uint)height);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void BigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFFu;
            crc = Crc(crc, head, 4, 4);
            crc = Crc(crc, data, 0, data.Length);
            var tail = new byte[4];
            BigEndian(tail, 0, crc ^ 0xFFFFFFFFu);
            s.Write(tail, 0, 4);
        }

        static uint[] _crcTable;
        static uint Crc(uint crc, byte[] b, int start, int count)
        {
            if (_crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                _crcTable = t;
            }
            for (int i = start; i < start + count; i++) crc = _crcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }

    public sealed class Cubemap : Texture
    {
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain) { this.width = width; height = width; }

        /// <summary>
        /// Face pixels are discarded, unlike Unity, which stores them in that face of the cubemap.
        /// </summary>
        public void SetPixels(Color[] colors, CubemapFace face) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class RenderTexture : Texture
    {
        /// <summary>The texture ReadPixels reads from.</summary>
        public static RenderTexture active;
        public int antiAliasing = 1;
        /// <summary>Stand-in: what the last camera that rendered into it left there (its background colour).</summary>
        internal Color _content = Color.clear;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public bool Create() { return true; }
        public void Release() { }
    }

    // ---------------------------------------------------------------- resources

    public static class Resources
    {
        /// <summary>Loads &lt;src&gt;/Assets/Resources/&lt;path&gt;: a .mat file as a Material, a .wav file as an
        /// AudioClip; null when there is no such file.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(Application.StandInSourceDir, "Assets/Resources", path);
            if (typeof(T).IsAssignableFrom(typeof(Material)) && File.Exists(file + ".mat")) return Material.FromFile(file + ".mat") as T;
            if (typeof(T).IsAssignableFrom(typeof(AudioClip)) && File.Exists(file + ".wav")) return AudioClip.FromWav(file + ".wav") as T;
            return null;
        }
    }
}
