// Stand-in for the game's terrain: the world generator (biomes, ground height and the game's own snow
// mask), heightmaps (one per 64 m zone, a (w+1)² grid of heights and of paint, green = snow, with the
// ground's collider on the terrain layer), the terrain compiler that keeps a zone's edits in its ZDO, and
// terrain ops that apply an edit where they are placed. Painting follows the op's radius, strength and exponent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>The stand-in world: the Deep North west of WarmFromX, meadows east of it.</summary>
    public static float WarmFromX = 1000f;
    /// <summary>The ground's height, and the game's own snow (mask green) in the Deep North.</summary>
    public static float GroundHeight = 30f;
    public static float DeepNorthSnow = 0.6f;

    public static bool IsDeepnorth(float x, float z) => x < WarmFromX;
    public Heightmap.Biome GetBiome(Vector3 p) => GetBiome(p.x, p.z);
    public BiomeSector GetBiomeSector(Vector3 p) => new BiomeSector(null, GetBiome(p));
    public Heightmap.Biome GetBiome(float x, float z) => IsDeepnorth(x, z) ? Heightmap.Biome.DeepNorth : Heightmap.Biome.Meadows;
    /// <summary>
    /// Every point gets the same height (GroundHeight) in this stub, unlike the game's world
    /// generator, whose ground rises and falls across the world.
    /// </summary>
    public float GetHeight(float x, float z) => GroundHeight;
    /// <summary>The ground's height and its paint (green: the game's own snow).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetHeight(float x, float z, out Color mask)
    {
        mask = new Color(0f, IsDeepnorth(x, z) ? DeepNorthSnow : 0f, 0f, 0f);
        return GroundHeight;
    }
}

public class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public List<float> m_baseHeights = new List<float>();
        public Color[] m_baseMask;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512, All = 895
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    public int m_doLateUpdate;
    private HeightmapBuilder.HMBuildData m_buildData;
    private Color[] m_mask;
    private float[] m_heights;
    private Texture2D m_paintMask;
    private Material m_materialInstance;
    private MeshCollider m_collider;

    public bool IsDistantLod => m_isDistantLod;

    private void Awake()
    {
        s_heightmaps.Add(this);
        gameObject.layer = LayerMask.NameToLayer("terrain");
        m_collider = gameObject.AddComponent<MeshCollider>();
        Regenerate();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnDestroy() => s_heightmaps.Remove(this);

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
    public static float GetLodHideDistance() => 400f;

    public static Heightmap FindHeightmap(Vector3 p)
    {
        foreach (Heightmap h in s_heightmaps)
            if (!h.m_isDistantLod && h.Covers(p)) return h;
        return null;
    }

    public static void FindHeightmap(Vector3 p, float radius, List<Heightmap> found)
    {
        foreach (Heightmap h in s_heightmaps)
        {
            Vector3 c = h.transform.position;
            float half = h.m_width * h.m_scale * 0.5f + radius;
            if (!h.m_isDistantLod && Mathf.Abs(p.x - c.x) <= half && Mathf.Abs(p.z - c.z) <= half) found.Add(h);
        }
    }

    private bool Covers(Vector3 p)
    {
        Vector3 c = transform.position;
        float half = m_width * m_scale * 0.5f;
        return p.x >= c.x - half && p.x < c.x + half && p.z >= c.z - half && p.z < c.z + half;
    }

    public static Biome FindBiome(Vector3 p)
    {
        Heightmap h = FindHeightmap(p);
        return h != null ? h.GetBiome(p) : Biome.None;
    }

    public static bool GetHeight(Vector3 p, out float height)
    {
        Heightmap h = FindHeightmap(p);
        if (h != null && h.GetWorldHeight(p, out height)) return true;
        height = 0f;
        return false;
    }

    public Biome GetBiome(Vector3 p, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => WorldGenerator.instance.GetBiome(p);
    public bool HaveBiome(Biome b) => (WorldGenerator.instance.GetBiome(transform.position) & b) != 0;

    /// <summary>Builds the zone's ground and paint from the world generator and the terrain compiler's edits.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        int n = m_width + 1;
        if (m_buildData == null)
        {
            m_buildData = new HeightmapBuilder.HMBuildData { m_center = transform.position, m_width = m_width, m_scale = m_scale, m_baseMask = new Color[n * n] };
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    Vector3 v = VertexWorld(x, y);
                    m_buildData.m_baseHeights.Add(WorldGenerator.instance.GetHeight(v.x, v.z) - transform.position.y);
                    WorldGenerator.instance.GetHeight(MaskWorld(x, y).x, MaskWorld(x, y).z, out Color mask);
                    m_buildData.m_baseMask[y * n + x] = mask;
                }
        }
        TerrainComp tc = TerrainComp.FindTerrainCompiler(transform.position);
        m_heights = m_buildData.m_baseHeights.ToArray();
        m_mask = (Color[])m_buildData.m_baseMask.Clone();
        if (tc != null) tc.ApplyTo(m_heights, m_mask);
        RebuildCollider();
        if (m_paintMask == null) m_paintMask = new Texture2D(n, n, TextureFormat.RGBA32, false, true) { wrapMode = TextureWrapMode.Clamp };
        m_paintMask.SetPixels(m_mask);
        m_paintMask.Apply();
        if (m_materialInstance == null) m_materialInstance = new Material(Shader.Find("Custom/Heightmap")) { name = "Heightmap (Instance)" };
        m_materialInstance.SetTexture("_ClearedMaskTex", m_paintMask);
    }

    // The ground's collider: two triangles per grid square, on the heights.
    private void RebuildCollider()
    {
        int n = m_width + 1;
        Vector3[] vertices = new Vector3[n * n];
        for (int i = 0; i < vertices.Length; i++) vertices[i] = VertexWorld(i % n, i / n) - transform.position + Vector3.up * m_heights[i];
        if (m_collider.sharedMesh == null)
        {
            List<int> triangles = new List<int>();
            for (int y = 0; y < m_width; y++)
                for (int x = 0; x < m_width; x++)
                {
                    int i = y * n + x;
                    triangles.AddRange(new[] { i, i + n, i + 1, i + 1, i + n, i + n + 1 });
                }
            m_collider.sharedMesh = new Mesh { name = "Heightmap", triangles = triangles.ToArray() };
        }
        m_collider.sharedMesh.vertices = vertices;
    }

    /// <summary>Asks for a rebuild: at the end of the frame when delayed, else now.</summary>
    public void Poke(int frames, bool delayed) => Poke(delayed);
    public void Poke(bool delayed)
    {
        if (delayed) m_doLateUpdate = 1;
        else Regenerate();
    }

    private void LateUpdate()
    {
        if (m_doLateUpdate == 0) return;
        m_doLateUpdate = 0;
        Regenerate();
    }

    internal Vector3 VertexWorld(int x, int y)
        => transform.position + new Vector3((x - m_width / 2) * m_scale, 0f, (y - m_width / 2) * m_scale);
    internal Vector3 MaskWorld(int x, int y)
        => transform.position + new Vector3((x - m_width / 2 - 0.5f) * m_scale, 0f, (y - m_width / 2 - 0.5f) * m_scale);

    public void WorldToVertex(Vector3 p, out int x, out int y)
    {
        Vector3 l = p - transform.position;
        x = Mathf.Clamp(Mathf.FloorToInt(l.x / m_scale + 0.5f) + m_width / 2, 0, m_width);
        y = Mathf.Clamp(Mathf.FloorToInt(l.z / m_scale + 0.5f) + m_width / 2, 0, m_width);
    }

    public void WorldToVertexMask(Vector3 p, out int x, out int y)
    {
        Vector3 l = p - transform.position;
        x = Mathf.Clamp(Mathf.FloorToInt(l.x / m_scale + m_width / 2 + 0.5f + 0.5f), 0, m_width);
        y = Mathf.Clamp(Mathf.FloorToInt(l.z / m_scale + m_width / 2 + 0.5f + 0.5f), 0, m_width);
    }

    public float GetHeight(int x, int y) => m_heights[Mathf.Clamp(y, 0, m_width) * (m_width + 1) + Mathf.Clamp(x, 0, m_width)];

    public bool GetWorldHeight(Vector3 p, out float height)
    {
        Vector3 l = (p - transform.position) / m_scale + new Vector3(m_width / 2, 0f, m_width / 2);
        int x0 = Mathf.Clamp(Mathf.FloorToInt(l.x), 0, m_width - 1), y0 = Mathf.Clamp(Mathf.FloorToInt(l.z), 0, m_width - 1);
        float fx = Mathf.Clamp01(l.x - x0), fy = Mathf.Clamp01(l.z - y0);
        float a = Mathf.LerpUnclamped(GetHeight(x0, y0), GetHeight(x0 + 1, y0), fx);
        float b = Mathf.LerpUnclamped(GetHeight(x0, y0 + 1), GetHeight(x0 + 1, y0 + 1), fx);
        height = transform.position.y + Mathf.LerpUnclamped(a, b, fy);
        return true;
    }

    internal Color GetBaseMask(int x, int y) => m_buildData.m_baseMask[Mathf.Clamp(y, 0, m_width) * (m_width + 1) + Mathf.Clamp(x, 0, m_width)];

    public Color GetPaintMask(int x, int y) => m_mask[Mathf.Clamp(y, 0, m_width) * (m_width + 1) + Mathf.Clamp(x, 0, m_width)];

    /// <summary>The snow (paint green) at the nearest grid point.</summary>
    public float GetCultivationMask(Vector3 p)
    {
        WorldToVertexMask(p, out int x, out int y);
        return GetPaintMask(x, y).g;
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }
    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    public bool m_paintCleared = true;
    public bool m_playerModifiction;
    public float m_paintRadius = 2f;
    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);
    public static List<TerrainModifier> GetAllInstances() => s_instances;
}

public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
        public float m_paintExp = 1f;
        public AnimationCurve m_paintCurve;
        public bool m_rotation;
        public bool m_sides;
        public float m_addMedianMax;
        public float m_centerMultiplicationFactor;
        public float m_pointMultiplicationFactor;
        public bool m_halfOffset;

        public float GetRadius()
        {
            float r = 0f;
            if (m_level) r = Mathf.Max(r, m_levelRadius);
            if (m_raise) r = Mathf.Max(r, m_raiseRadius);
            if (m_smooth) r = Mathf.Max(r, m_smoothRadius);
            if (m_paintCleared) r = Mathf.Max(r, m_paintRadius);
            return r;
        }

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_level); pkg.Write(m_levelRadius); pkg.Write(m_raise); pkg.Write(m_raiseRadius); pkg.Write(m_raiseDelta);
            pkg.Write(m_smooth); pkg.Write(m_smoothRadius); pkg.Write(m_paintCleared); pkg.Write(m_paintHeightCheck);
            pkg.Write((int)m_paintType); pkg.Write(m_paintRadius); pkg.Write(m_paintStrength); pkg.Write(m_paintExp);
            pkg.Write(m_rotation); pkg.Write(m_sides); pkg.Write(m_halfOffset);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Settings Deserialize(ZPackage pkg)
        {
            int prefab = pkg.ReadInt();
            return new Settings
            {
                m_level = pkg.ReadBool(), m_levelRadius = pkg.ReadSingle(), m_raise = pkg.ReadBool(), m_raiseRadius = pkg.ReadSingle(),
                m_raiseDelta = pkg.ReadSingle(), m_smooth = pkg.ReadBool(), m_smoothRadius = pkg.ReadSingle(), m_paintCleared = pkg.ReadBool(),
                m_paintHeightCheck = pkg.ReadBool(), m_paintType = (TerrainModifier.PaintType)pkg.ReadInt(), m_paintRadius = pkg.ReadSingle(),
                m_paintStrength = pkg.ReadSingle(), m_paintExp = pkg.ReadSingle(), m_rotation = pkg.ReadBool(), m_sides = pkg.ReadBool(),
                m_halfOffset = pkg.ReadBool()
            };
        }
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();
    public GameObject m_spawnOnPlaced;

    public float GetRadius() => m_settings.GetRadius();

    /// <summary>Applies the op to the terrain in reach, by the settings registered under its prefab's name, then goes.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Settings settings = m_settings;
        if (ObjectDB.instance != null && ObjectDB.instance.m_terrainOpsByHash.TryGetValue(Utils.GetPrefabName(gameObject).GetStableHashCode(), out TerrainOp registered))
            settings = registered.m_settings;
        Vector3 pos = transform.position;
        List<Heightmap> maps = new List<Heightmap>();
        Heightmap.FindHeightmap(pos, settings.GetRadius(), maps);
        foreach (Heightmap hm in maps)
        {
            TerrainComp tc = TerrainComp.GetAndCreate(hm);
            if (tc != null && tc.IsOwner()) tc.DoOperation(pos, transform.forward, settings);
        }
        m_onPlacedEffect?.Create(pos, transform.rotation);
        if (m_spawnOnPlaced != null) Instantiate(m_spawnOnPlaced, pos, Quaternion.identity);
        Destroy(gameObject);
    }
}

/// <summary>
/// In this stub the class is empty, so a paint curve holds nothing. Unity's AnimationCurve, by
/// contrast, holds keyframes and evaluates them.
/// </summary>
public class AnimationCurve
{
}

/// <summary>A zone's terrain edits: which grid points were changed, their paint, saved in the zone's ZDO.</summary>
public class TerrainComp : MonoBehaviour
{
    public const string PrefabName = "_TerrainCompiler";
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private static readonly int s_dataHash = "TCData".GetStableHashCode();
    private int m_width = 64;
    private float m_size = 64f;
    private Heightmap m_hmap;
    private ZNetView m_nview;
    private bool m_initialized;
    private bool[] m_modifiedHeight;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedPaint;
    private Color[] m_paintMask;
    private int m_operations;
    private Vector3 m_lastOpPoint;
    private float m_lastOpRadius;
    private uint m_lastDataRevision = uint.MaxValue;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (m_hmap == null) return;
        m_width = m_hmap.m_width;
        m_size = m_width * m_hmap.m_scale;
        int n = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[n]; m_levelDelta = new float[n]; m_smoothDelta = new float[n];
        m_modifiedPaint = new bool[n]; m_paintMask = new Color[n];
        Load();
        m_initialized = true;
        m_hmap.Regenerate();
    }

    private void OnDestroy() => s_instances.Remove(this);

    internal bool IsOwner() => m_nview != null && m_nview.IsOwner();

    public static TerrainComp FindTerrainCompiler(Vector3 p)
    {
        foreach (TerrainComp tc in s_instances)
        {
            Vector3 c = tc.transform.position;
            float half = tc.m_size * 0.5f;
            if (p.x >= c.x - half && p.x < c.x + half && p.z >= c.z - half && p.z < c.z + half) return tc;
        }
        return null;
    }

    /// <summary>The zone's compiler, made on first need as the game does.</summary>
    public static TerrainComp GetAndCreate(Heightmap hm)
    {
        TerrainComp tc = FindTerrainCompiler(hm.transform.position);
        if (tc != null) return tc;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
        if (prefab == null) return null;
        return Instantiate(prefab, hm.transform.position, Quaternion.identity).GetComponent<TerrainComp>();
    }

    internal void ApplyTo(float[] heights, Color[] mask)
    {
        if (!m_initialized || heights.Length != m_modifiedHeight.Length) return;
        for (int i = 0; i < heights.Length; i++)
        {
            if (m_modifiedHeight[i]) heights[i] += m_levelDelta[i] + m_smoothDelta[i];
            if (m_modifiedPaint[i]) mask[i] = m_paintMask[i];
        }
    }

    /// <summary>Applies an op at pos: adds strength times (1 - d/r)^exp to the paint within its radius (snow is green), then saves.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DoOperation(Vector3 pos, Vector3 rot, TerrainOp.Settings modifier)
    {
        // This stub applies only the paint part of an op: the level, raise and smooth settings and
        // rot go unused. The game's terrain compiler also levels, raises and smooths the heights.
        if (!m_initialized) return;
        if (modifier.m_paintCleared) Paint(pos, modifier);
        m_operations++;
        m_lastOpPoint = pos;
        m_lastOpRadius = modifier.GetRadius();
        Save(true);
        m_hmap.Poke(true);
        if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(pos, m_lastOpRadius);
    }

    private void Paint(Vector3 pos, TerrainOp.Settings s)
    {
        Vector3 at = pos;
        if (s.m_halfOffset) { at.x -= 0.5f; at.z -= 0.5f; }
        int n = m_width + 1;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                Vector3 p = m_hmap.MaskWorld(x, y);
                float d = new Vector2(p.x - at.x, p.z - at.z).magnitude;
                if (d > s.m_paintRadius) continue;
                float t = s.m_paintStrength * Mathf.Pow(1f - d / s.m_paintRadius, s.m_paintExp);
                int i = y * n + x;
                Color c = m_modifiedPaint[i] ? m_paintMask[i] : m_hmap.GetPaintMask(x, y);
                switch (s.m_paintType)
                {
                    case TerrainModifier.PaintType.Cultivate: c.g = Mathf.Clamp01(c.g + t); break;
                    case TerrainModifier.PaintType.Dirt: c.r = Mathf.Clamp01(c.r + t); break;
                    case TerrainModifier.PaintType.Paved: c.b = Mathf.Clamp01(c.b + t); break;
                    case TerrainModifier.PaintType.Reset: c = Color.Lerp(c, m_hmap.GetBaseMask(x, y), Mathf.Abs(t)); break;
                }
                m_paintMask[i] = c;
                m_modifiedPaint[i] = true;
            }
    }

    /// <summary>Writes the edits into the ZDO; its revision moves only when the bytes changed.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Save(bool sendToPeers)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(m_operations);
        pkg.Write(m_lastOpPoint);
        pkg.Write(m_lastOpRadius);
        for (int i = 0; i < m_modifiedPaint.Length; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            if (m_modifiedHeight[i]) { pkg.Write(m_levelDelta[i]); pkg.Write(m_smoothDelta[i]); }
            pkg.Write(m_modifiedPaint[i]);
            if (m_modifiedPaint[i]) { Color c = m_paintMask[i]; pkg.Write(c.r); pkg.Write(c.g); pkg.Write(c.b); pkg.Write(c.a); }
        }
        m_nview.GetZDO().Set(s_dataHash, pkg.GetArray());
        m_lastDataRevision = m_nview.GetZDO().DataRevision;
    }

    private void Load()
    {
        byte[] data = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(s_dataHash) : null;
        if (data == null) return;
        ZPackage pkg = new ZPackage(data);
        m_operations = pkg.ReadInt();
        m_lastOpPoint = pkg.ReadVector3();
        m_lastOpRadius = pkg.ReadSingle();
        for (int i = 0; i < m_modifiedPaint.Length; i++)
        {
            m_modifiedHeight[i] = pkg.ReadBool();
            if (m_modifiedHeight[i]) { m_levelDelta[i] = pkg.ReadSingle(); m_smoothDelta[i] = pkg.ReadSingle(); }
            m_modifiedPaint[i] = pkg.ReadBool();
            if (m_modifiedPaint[i]) m_paintMask[i] = new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        }
        m_lastDataRevision = m_nview.GetZDO().DataRevision;
    }

    private void Update()
    {
        // Another peer's save reaches this copy through the ZDO.
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner() && m_nview.GetZDO().DataRevision != m_lastDataRevision)
        {
            Load();
            m_hmap?.Regenerate();
        }
    }
}
