// Stand-in for Unity's rendering objects (no renderer: they hold state only): Renderer, MeshFilter, Mesh,
// Material, Shader, textures, AudioClip, Terrain and its data, LODGroup, Camera, StaticBatchingUtility, Screen, ScreenCapture.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        [SerializeField] int m_LightmapIndex = -1;
        [SerializeField] Transform m_StaticBatchRoot;
        [SerializeField] bool m_IsPartOfStaticBatch;
        // The material instances this renderer made (through materials/material).
        [NonSerialized] HashSet<Material> m_instances = new HashSet<Material>();

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public int lightmapIndex { get => m_LightmapIndex; set => m_LightmapIndex = value; }
        public bool isPartOfStaticBatch { get => m_IsPartOfStaticBatch; internal set => m_IsPartOfStaticBatch = value; }
        internal Transform staticBatchRootTransform { get => m_StaticBatchRoot; set => m_StaticBatchRoot = value; }

        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value?.Clone() ?? new Material[0]; }
        public Material sharedMaterial { get => m_Materials.FirstOrDefault(); set => m_Materials = new[] { value }.Concat(m_Materials.Skip(1)).ToArray(); }

        // Reading makes the renderer's own copies of its materials, once, as Unity does.
        public Material[] materials
        {
            get
            {
                if (m_instances == null) m_instances = new HashSet<Material>();
                for (int i = 0; i < m_Materials.Length; i++)
                {
                    Material m = m_Materials[i];
                    if (m == null || m_instances.Contains(m)) continue;
                    m_Materials[i] = new Material(m) { name = m.name + " (Instance)" };
                    m_instances.Add(m_Materials[i]);
                }
                return sharedMaterials;
            }
            set { sharedMaterials = value; }
        }

        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }

        // World-space box of the mesh filter's vertices, or the position when there is no mesh.
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Vector3[] v = filter != null && filter.sharedMesh != null ? filter.sharedMesh.vertices : null;
                if (v == null || v.Length == 0) return new Bounds(transform.position, Vector3.zero);
                // Every vertex is transformed, which gives a tight world box; Unity instead
                // transforms the mesh's local bounds, so its box can be larger for rotated
                // objects.
                var b = new Bounds(transform.TransformPoint(v[0]), Vector3.zero);
                foreach (Vector3 p in v) b.Encapsulate(transform.TransformPoint(p));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// These are plain fields shared by reference, whereas Unity's Mesh properties return a
        /// fresh copy of the array on each read.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector4[] tangents = new Vector4[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        [SerializeField] Bounds m_LocalAABB;

        public int vertexCount => vertices == null ? 0 : vertices.Length;
        public Bounds bounds { get => m_LocalAABB; set => m_LocalAABB = value; }

        public void RecalculateBounds()
        {
            m_LocalAABB = default(Bounds);
            if (vertexCount == 0) return;
            m_LocalAABB = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 p in vertices) m_LocalAABB.Encapsulate(p);
        }

    }

    public class Material : Object
    {
        [SerializeField] Shader m_Shader;
        [SerializeField] int m_CustomRenderQueue = -1;
        [SerializeField] Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        [SerializeField] Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();

        Material()
        {
        }

        public Material(Shader shader) => m_Shader = shader;

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            m_CustomRenderQueue = source.m_CustomRenderQueue;
            m_Textures = new Dictionary<string, Texture>(source.m_Textures);
            m_Colors = new Dictionary<string, Color>(source.m_Colors);
            name = source.name;
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }

        // Unset, it follows the shader's queue.
        public int renderQueue
        {
            get { return m_CustomRenderQueue >= 0 ? m_CustomRenderQueue : m_Shader != null ? m_Shader.renderQueue : 2000; }
            set { m_CustomRenderQueue = value; }
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public Texture GetTexture(string name) { Texture t; return m_Textures.TryGetValue(name, out t) ? t : null; }
        public string[] GetTexturePropertyNames() => m_Textures.Keys.ToArray();
        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public Color GetColor(string name) { Color c; return m_Colors.TryGetValue(name, out c) ? c : Color.white; }
        internal IEnumerable<KeyValuePair<string, Color>> Colors => m_Colors;
    }

    public sealed class Shader : Object
    {
        static Shader s_standard;
        [SerializeField] int m_RenderQueue = 2000;

        Shader()
        {
        }

        internal Shader(string name) => this.name = name;

        public bool isSupported => name != "Hidden/InternalErrorShader";
        public int renderQueue { get => m_RenderQueue; internal set => m_RenderQueue = value; }

        // A loaded shader of that name, else the built-in "Standard".
        public static Shader Find(string name)
        {
            foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>()) if (s.name == name) return s;
            if (name != "Standard") return null;
            if (s_standard == null) s_standard = new Shader("Standard");
            return s_standard;
        }
    }

    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13,
        BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, YUY2 = 21,
        RGB9e5Float = 22, BC6H = 24, BC7 = 25, BC4 = 26, BC5 = 27, DXT1Crunched = 28, DXT5Crunched = 29, RG16 = 62, R8 = 63,
    }

    public class Texture : Object
    {
        [SerializeField] int m_Width, m_Height;

        public int width { get => m_Width; internal set => m_Width = value; }
        public int height { get => m_Height; internal set => m_Height = value; }
    }

    public sealed class Texture2D : Texture
    {
        [SerializeField] TextureFormat m_TextureFormat = TextureFormat.RGBA32;
        [SerializeField] bool m_MipChain = true;
        [SerializeField] byte[] m_Data = new byte[0];

        internal Texture2D()
        {
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_TextureFormat = textureFormat;
            m_MipChain = mipChain;
        }

        public TextureFormat format { get => m_TextureFormat; internal set => m_TextureFormat = value; }
        public byte[] GetRawTextureData() => m_Data;
        /// <summary>
        /// The given array is kept as it is, with no size check; Unity copies the data and throws
        /// when the array is smaller than the texture needs.
        /// </summary>
        public void LoadRawTextureData(byte[] data) => m_Data = data ?? new byte[0];
        /// <summary>
        /// This does nothing here, unlike Unity, which uploads the pixel data to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Cubemap : Texture
    {
        [SerializeField] TextureFormat m_TextureFormat = TextureFormat.RGBA32;

        internal Cubemap()
        {
        }

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            this.width = height = width;
            m_TextureFormat = textureFormat;
        }

        public TextureFormat format { get => m_TextureFormat; internal set => m_TextureFormat = value; }
    }

    public sealed class AudioClip : Object
    {
        [SerializeField] int m_Samples, m_Channels = 1;

        internal AudioClip()
        {
        }

        public int samples { get => m_Samples; internal set => m_Samples = value; }
        public int channels { get => m_Channels; internal set => m_Channels = value; }
    }

    public sealed class Terrain : Behaviour
    {
        [SerializeField] TerrainData m_TerrainData;

        public TerrainData terrainData { get => m_TerrainData; set => m_TerrainData = value; }

        /// <summary>
        /// Flush and SetBaseMapDirty do nothing in this stub; in Unity they update the terrain's
        /// rendered state.
        /// </summary>
        public void Flush() { }
    }

    public sealed class TerrainData : Object
    {
        [SerializeField] TerrainLayer[] m_TerrainLayers = new TerrainLayer[0];

        public TerrainLayer[] terrainLayers { get => (TerrainLayer[])m_TerrainLayers.Clone(); set => m_TerrainLayers = (TerrainLayer[])value?.Clone() ?? new TerrainLayer[0]; }
        public void SetBaseMapDirty() { }
    }

    public sealed class TerrainLayer : Object
    {
        [SerializeField] Texture2D m_DiffuseTexture, m_NormalMapTexture;

        public Texture2D diffuseTexture { get => m_DiffuseTexture; set => m_DiffuseTexture = value; }
        public Texture2D normalMapTexture { get => m_NormalMapTexture; set => m_NormalMapTexture = value; }
    }

    public class LODGroup : Component
    {
    }

    public sealed class Camera : Behaviour
    {
    }

    public static class StaticBatchingUtility
    {
        // No meshes are merged: the renderers under the root are only marked as batched with it.
        public static void Combine(GameObject staticBatchRoot)
        {
            foreach (MeshRenderer r in staticBatchRoot.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r.GetComponent<MeshFilter>()?.sharedMesh == null) continue;
                r.isPartOfStaticBatch = true;
                r.staticBatchRootTransform = staticBatchRoot.transform;
            }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed here, whereas Unity reports the current window or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class ScreenCapture
    {
        // Nothing is drawn: a black PNG of the screen's size.
        public static void CaptureScreenshot(string filename)
        {
            int w = Screen.width, h = Screen.height;
            string full = Path.GetFullPath(filename);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            using (var file = File.Create(full))
            {
                file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                Chunk(file, "IHDR", BigEndian(w).Concat(BigEndian(h)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
                var data = new MemoryStream();
                using (var z = new ZLibStream(data, CompressionLevel.Optimal, true))
                {
                    var row = new byte[1 + w * 3];
                    for (int y = 0; y < h; y++) z.Write(row, 0, row.Length);
                }
                Chunk(file, "IDAT", data.ToArray());
                Chunk(file, "IEND", new byte[0]);
            }
        }

        static byte[] BigEndian(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(BigEndian(data.Length), 0, 4);
            s.Write(typeBytes, 0, 4);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in typeBytes.Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            s.Write(BigEndian((int)~crc), 0, 4);
        }
    }
}
