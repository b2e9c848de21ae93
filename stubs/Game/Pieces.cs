// Stand-in for the game's building side: pieces (with the list of all placed pieces and their costs),
// the calls a placed or removed piece gets, wear and support with health, fireplaces that melt snow
// around them, effect lists and effect areas (heat), crafting stations and piece tables.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Called by the game on a piece's components right after the player placed it.</summary>
public interface IPlaced
{
    void OnPlaced();
}

/// <summary>Called by the game on a piece's components when the hammer takes it down.</summary>
public interface IRemoved
{
    void OnRemoved();
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
}

public class Piece : StaticTarget
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Max = 5, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public bool m_allowedInDeepSnow;
    public bool m_canBeRemoved = true;
    public float m_returnResourceHeightOffset = 1f;
    public Heightmap.Biome m_onlyInBiome;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_canRotate = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    public static List<Piece> GetAllPieces() => s_allPieces;
    public void SetCreator(long uid) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid); }

    /// <summary>Drops what building it cost, at its place (the hammer's removal does this).</summary>
    public void DropResources(HitData hitData = null)
    {
        foreach (Requirement r in m_resources)
        {
            if (r.m_resItem == null || !r.m_recover || r.m_amount <= 0) continue;
            ItemDrop drop = Instantiate(r.m_resItem.gameObject, transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
            drop.m_itemData.m_stack = r.m_amount;
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20f;
    private static readonly List<CraftingStation> s_all = new List<CraftingStation>();
    private void Awake() => s_all.Add(this);
    private void OnDestroy() => s_all.Remove(this);
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 p)
        => s_all.FirstOrDefault(s => s.m_name == name && (s.transform.position - p).magnitude <= s.m_rangeBuild);
}

public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 pos, Quaternion rot, Transform parent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
            if (e.m_enabled && e.m_prefab != null && (variant < 0 || e.m_variant < 0 || e.m_variant == variant))
                made.Add(UnityEngine.Object.Instantiate(e.m_prefab, pos, rot));
        return made.ToArray();
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.None;
    public float m_radius = 3f;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    public static List<EffectArea> GetAllAreas() => s_allAreas;
    public float GetRadius() => m_radius * transform.lossyScale.x;

    /// <summary>The first area of the type whose sphere holds the point (grown by radius).</summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
        => s_allAreas.FirstOrDefault(a => a != null && a.isActiveAndEnabled && (a.m_type & type) != 0
            && (a.transform.position - p).magnitude <= a.GetRadius() + radius);
}

public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public GameObject m_snowMelter;
    public float m_snowMeltInterval = 5f;
    private float m_meltTimer;

    private void Update()
    {
        m_meltTimer += Time.deltaTime;
        if (m_meltTimer < m_snowMeltInterval) return;
        m_meltTimer = 0f;
        UpdateSnowMelt();
    }

    /// <summary>
    /// Always true in this stub; in the game a fire burns only while it has fuel. So here every
    /// fireplace with a melter in the Deep North melts snow each interval.
    /// </summary>
    public bool IsBurning() => true;

    /// <summary>A burning fire in the Deep North melts the snow around it with its melter op.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateSnowMelt()
    {
        if (m_snowMelter == null || !IsBurning() || !WorldGenerator.IsDeepnorth(transform.position.x, transform.position.z)) return;
        Instantiate(m_snowMelter, transform.position, Quaternion.identity);
    }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient, Ice }
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public float m_health = 100f;
    public MaterialType m_materialType;
    public float m_snowBuildup;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    public GameObject[] m_fragmentRoots;
    public bool m_autoCreateFragments = true;
    public Heightmap.Biome m_requiredBiome;
    public EffectList m_destroyedEffect = new EffectList();
    public List<Renderer> m_nonSolidRenderers = new List<Renderer>();
    private ZNetView m_nview;
    private Piece m_piece;
    private float m_support;
    private float m_healthPercentage = 1f;

    private void Awake()
    {
        s_allInstances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (Game.instance != null) m_health *= 1f + Game.m_worldLevel * Game.instance.m_worldLevelPieceHPMultiplier;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<float>("RPC_HealthChanged", RPC_HealthChanged);
            m_healthPercentage = Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health);
        }
        m_support = GetMaxSupport();
    }

    private void OnDestroy() => s_allInstances.Remove(this);

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    private void RPC_HealthChanged(long sender, float health)
    {
        m_healthPercentage = Mathf.Clamp01(health / m_health);
    }

    public float GetHealthPercentage() => m_healthPercentage;

    public float GetMaxSupport()
    {
        GetMaterialProperties(out float maxSupport, out _, out _, out _);
        return maxSupport;
    }

    public void ClearCachedSupport() => m_support = GetMaxSupport();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: maxSupport = 1000f; minSupport = 100f; verticalLoss = 0.125f; horizontalLoss = 1f; break;
            case MaterialType.Iron: maxSupport = 1500f; minSupport = 20f; verticalLoss = 1f / 13f; horizontalLoss = 1f / 13f; break;
            case MaterialType.HardWood: maxSupport = 140f; minSupport = 10f; verticalLoss = 1f / 7f; horizontalLoss = 0.2f; break;
            case MaterialType.Ice: maxSupport = 1000f; minSupport = 100f; verticalLoss = 0.125f; horizontalLoss = 1f / 3f; break;
            default: maxSupport = 100f; minSupport = 10f; verticalLoss = 0.125f; horizontalLoss = 0.2f; break;
        }
    }

    /// <summary>Breaks the piece: its destroyed effect, its cost dropped unless blocked, and it goes.</summary>
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        if (!blockDrop && m_piece != null) m_piece.DropResources();
        if (m_nview != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class HitData
{
    public struct DamageModPair
    {
        public int m_type;
    }

    public float m_damage;
}
