// Stand-in for UnityEngine's rendering types: meshes, materials (their properties kept), shaders (names
// and property ids only), textures (their pixels kept), renderers, cameras, sprites and the animator's
// humanoid bones. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Materials keep floats, colors, textures and keywords in their own tables keyed by ids that
    /// Shader.PropertyToID hands out in first-use order. A Renderer copies its materials on the
    /// first read of material or materials. Textures keep a Color32 array, which is copied when one
    /// is cloned.
    /// </summary>
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Mesh : Object
    {
        internal Vector3[] m_vertices = new Vector3[0];
        internal int[] m_triangles = new int[0];
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public int[] triangles { get => (int[])m_triangles.Clone(); set => m_triangles = (int[])value.Clone(); }
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true, unlike Unity, where it follows the mesh's Read/Write setting.
        /// </summary>
        public bool isReadable => true;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// The channel is ignored: the list always becomes uv, where Unity fills the given channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();
        public void SetTriangles(List<int> t, int sub) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int sub) => triangles = t;
        public void Clear() { m_vertices = new Vector3[0]; m_triangles = new int[0]; normals = new Vector3[0]; uv = new Vector2[0]; }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            Bounds b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                Vector3 f = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
        /// <summary>
        /// Zero tangents, unlike Unity, which computes them from normals and uv.
        /// </summary>
        public void RecalculateTangents() => tangents = new Vector4[m_vertices.Length];
        public void MarkDynamic() { }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly HashSet<string> s_keywords = new HashSet<string>();
        private readonly List<(string name, ShaderPropertyType type)> m_props = new List<(string, ShaderPropertyType)>();
        public static int globalMaximumLOD { get; set; } = int.MaxValue;
        public int maximumLOD { get; set; } = int.MaxValue;
        public int subshaderCount => 1;
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
        /// <summary>
        /// Unity returns null for an unknown name; this stub makes a new Shader with that name,
        /// which has no properties because nothing here fills its list.
        /// </summary>
        public static Shader Find(string name) => s_live.OfType<Shader>().FirstOrDefault(s => s.name == name) ?? new Shader { name = name };
        public static bool IsKeywordEnabled(string k) => s_keywords.Contains(k);
        public static void DisableKeyword(string k) => s_keywords.Remove(k);
        public int GetPropertyCount() => m_props.Count;
        public string GetPropertyName(int i) => m_props[i].name;
        public ShaderPropertyType GetPropertyType(int i) => m_props[i].type;
        /// <summary>
        /// A fixed 0 to 1, unlike Unity, which gives the range the shader declares.
        /// </summary>
        public Vector2 GetPropertyRangeLimits(int i) => new Vector2(0f, 1f);
    }

    public class Material : Object
    {
        private Dictionary<int, float> m_floats = new Dictionary<int, float>();
        private Dictionary<int, Color> m_colors = new Dictionary<int, Color>();
        private Dictionary<int, Texture> m_textures = new Dictionary<int, Texture>();
        private HashSet<string> m_keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            m_floats = new Dictionary<int, float>(source.m_floats);
            m_colors = new Dictionary<int, Color>(source.m_colors);
            m_textures = new Dictionary<int, Texture>(source.m_textures);
            m_keywords = new HashSet<string>(source.m_keywords);
        }
        protected override void Cloned(Object original) { Material m = (Material)original; m_floats = new Dictionary<int, float>(m.m_floats); m_colors = new Dictionary<int, Color>(m.m_colors); m_textures = new Dictionary<int, Texture>(m.m_textures); m_keywords = new HashSet<string>(m.m_keywords); }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public string[] shaderKeywords { get => m_keywords.ToArray(); set => m_keywords = new HashSet<string>(value); }
        public bool HasProperty(string n) => HasProperty(Shader.PropertyToID(n));
        public bool HasProperty(int id) => m_floats.ContainsKey(id) || m_colors.ContainsKey(id) || m_textures.ContainsKey(id)
            || (shader != null && Enumerable.Range(0, shader.GetPropertyCount()).Any(i => Shader.PropertyToID(shader.GetPropertyName(i)) == id));
        public float GetFloat(string n) => GetFloat(Shader.PropertyToID(n));
        public float GetFloat(int id) => m_floats.TryGetValue(id, out float f) ? f : 0f;
        public void SetFloat(string n, float v) => SetFloat(Shader.PropertyToID(n), v);
        public void SetFloat(int id, float v) => m_floats[id] = v;
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetInt(string n, int v) => SetFloat(n, v);
        public void SetInt(int id, int v) => SetFloat(id, v);
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public Color GetColor(int id) => m_colors.TryGetValue(id, out Color c) ? c : Color.white;
        public void SetColor(string n, Color c) => m_colors[Shader.PropertyToID(n)] = c;
        public void SetColor(int id, Color c) => m_colors[id] = c;
        public Texture GetTexture(string n) => GetTexture(Shader.PropertyToID(n));
        public Texture GetTexture(int id) => m_textures.TryGetValue(id, out Texture t) ? t : null;
        public void SetTexture(string n, Texture t) => SetTexture(Shader.PropertyToID(n), t);
        public void SetTexture(int id, Texture t) => m_textures[id] = t;
        public bool IsKeywordEnabled(string k) => m_keywords.Contains(k);
        public void DisableKeyword(string k) => m_keywords.Remove(k);
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int mipmapCount { get; protected set; } = 1;
        public bool isReadable => true;
    }

    public class Texture2D : Texture
    {
        private Color32[] m_pixels;
        private static Texture2D s_white;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            this.width = width; this.height = height; this.format = format;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
            m_pixels = new Color32[width * height];
        }
        protected override void Cloned(Object original) => m_pixels = (Color32[])m_pixels.Clone();
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null) { s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false); s_white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); }
                return s_white;
            }
        }
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixels32(Color32[] p) => m_pixels = (Color32[])p.Clone();
        public void SetPixels(Color[] p) => m_pixels = p.Select(c => (Color32)c).ToArray();
        /// <summary>
        /// Only Color32 survives this cast, and any other T throws; Unity reinterprets the raw
        /// pixel bytes as T.
        /// </summary>
        public NativeArray<T> GetPixelData<T>(int mip) where T : struct => new NativeArray<T>((T[])(object)m_pixels);
        /// <summary>
        /// Does nothing: the pixels stay readable even with makeNoLongerReadable, which in Unity
        /// drops the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public void Reinitialize(int w, int h) { width = w; height = h; m_pixels = new Color32[w * h]; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) => new Sprite { texture = t, rect = r, pivot = pivot };
        /// <summary>
        /// pixelsPerUnit is dropped.
        /// </summary>
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float pixelsPerUnit) => Create(t, r, pivot);
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => m_materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])value.Clone(); }
        public Material material
        {
            get
            {
                if (m_materials.Length == 0) return null;
                if (!m_owned) { m_owned = true; m_materials = m_materials.Select(m => m == null ? null : new Material(m)).ToArray(); }
                return m_materials[0];
            }
            set => sharedMaterial = value;
        }
        private bool m_owned;
        public Material[] materials { get { _ = material; return sharedMaterials; } set => sharedMaterials = value; }
        public virtual Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                Mesh mesh = f != null ? f.sharedMesh : null;
                Bounds l = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                Bounds b = new Bounds(transform.TransformPoint(l.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(l.center + Vector3.Scale(l.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unity's getter hands out a copy of the shared mesh on first use; here both are the same
        /// mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
        public void RecalculateBounds() { }
    }

    public class Camera : Behaviour
    {
        public float nearClipPlane { get; set; } = 0.3f;
        /// <summary>
        /// Unity gives the first enabled camera tagged MainCamera; this stub takes any Camera, tag
        /// or not.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, UpperChest = 54, LastBone = 55
    }

    /// <summary>The humanoid's bones are found as child transforms named after them.</summary>
    public class Animator : Behaviour
    {
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;
        public float speed { get; set; } = 1f;
        public Transform GetBoneTransform(HumanBodyBones bone)
            => GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == bone.ToString());
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace Unity.Collections
{
    /// <summary>A view on an array, as the texture's pixel data hands it out.</summary>
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] m_array;
        public NativeArray(T[] array) { m_array = array; }
        public int Length => m_array.Length;
        public T this[int i] { get => m_array[i]; set => m_array[i] = value; }
        public T[] ToArray() => (T[])m_array.Clone();
    }
}
