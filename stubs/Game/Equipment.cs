// Stand-in for the game's attacks, equipment look, weather, HUD and input: a melee attack that strikes
// the snow with the player's shovel stroke, the visible equipment (hashes of what is worn), the weather
// chosen per biome sector and spell, the crosshair and key hints, and the input's wheel and pad.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class Attack
{
    public static int m_snowShovelRayMask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public bool m_snowShovel;
    public float m_snowShovelRadius = 1f;
    public bool m_snowShovelStrong;
    public float m_attackRange = 2f;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Where the stroke meets the ground in front of the attacker.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Vector3 GetSnowShovelPoint()
    {
        Transform t = m_character.transform;
        Vector3 p = t.position + t.forward * m_attackRange;
        return Heightmap.GetHeight(p, out float h) ? new Vector3(p.x, h, p.z) : p;
    }

    /// <summary>A melee swing: a shovel's stroke puts the player's snow stroke (strong or not) at the shovel point.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        if (!m_snowShovel || !(m_character is Player player)) return;
        GameObject stroke = m_snowShovelStrong ? player.m_snowShovelStrong : player.m_snowShovelDefault;
        if (stroke != null) UnityEngine.Object.Instantiate(stroke, GetSnowShovelPoint(), m_character.transform.rotation);
    }
}

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    private int m_currentRightItemHash;
    private GameObject m_rightItemInstance;
    private int m_currentLegItemHash;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool SetLegEquipped(int hash)
    {
        if (m_currentLegItemHash == hash) return false;
        m_currentLegItemHash = hash;
        return true;
    }

    /// <summary>Shows the item in the right hand: its prefab's copy under the hand bone.</summary>
    public void SetRightItem(string name)
    {
        int hash = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        if (hash == m_currentRightItemHash) return;
        m_currentRightItemHash = hash;
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_rightItemInstance = null;
        GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        Animator anim = GetComponentInChildren<Animator>();
        Transform hand = anim != null ? anim.GetBoneTransform(HumanBodyBones.RightHand) : null;
        if (prefab != null) m_rightItemInstance = Instantiate(prefab, hand != null ? hand : transform, false);
    }

    public void SetLegItem(string name) => SetLegEquipped(string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode());
}

public class EnvSetup
{
    public string m_name = "";
    public float m_snowBuildup;
    public bool m_isFreezing;
}

public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}

/// <summary>A sector of the world with its biome; sectors are equal by value.</summary>
public class BiomeSector : IEquatable<BiomeSector>
{
    public Vector2i? Sector { get; }
    public Heightmap.Biome Biome { get; }
    public BiomeSector(Vector2i? sector, Heightmap.Biome biome) { Sector = sector; Biome = biome; }
    public bool Equals(BiomeSector o) => o != null && Nullable.Equals(Sector, o.Sector) && Biome == o.Biome;
    public override bool Equals(object o) => Equals(o as BiomeSector);
    public override int GetHashCode() => Sector.GetHashCode() ^ (int)Biome;
}

/// <summary>The weather: each spell of m_environmentDuration seconds picks an environment for the biome, weighted, seeded by the spell.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;
    public long m_environmentDuration = 1200;
    public string m_debugEnv = "";
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public Dictionary<Heightmap.Biome, List<EnvEntry>> m_biomes = new Dictionary<Heightmap.Biome, List<EnvEntry>>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector sector)
        => m_biomes.TryGetValue(sector.Biome, out List<EnvEntry> list) ? list : null;

    public Heightmap.Biome GetCurrentBiome()
        => Player.m_localPlayer != null ? WorldGenerator.instance.GetBiome(Player.m_localPlayer.transform.position) : Heightmap.Biome.None;

    public EnvSetup GetCurrentEnvironment()
    {
        if (!string.IsNullOrEmpty(m_debugEnv)) return m_environments.FirstOrDefault(e => e.m_name == m_debugEnv);
        List<EnvEntry> list = GetAvailableEnvironments(new BiomeSector(null, GetCurrentBiome()));
        if (list == null || list.Count == 0 || ZNet.instance == null) return null;
        long spell = (long)(ZNet.instance.GetTimeSeconds() / m_environmentDuration);
        UnityEngine.Random.State state = UnityEngine.Random.state;
        UnityEngine.Random.InitState((int)spell);
        EnvSetup env = SelectWeightedEnvironment(list);
        UnityEngine.Random.state = state;
        return env;
    }

    public float GetSnowBuildup() => GetCurrentEnvironment()?.m_snowBuildup ?? 0f;

    private EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = environments.Sum(e => e.m_weight);
        float pick = UnityEngine.Random.Range(0f, total);
        foreach (EnvEntry e in environments)
        {
            if (pick <= e.m_weight) return e.m_env;
            pick -= e.m_weight;
        }
        return environments[environments.Count - 1].m_env;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_hoverName;
    private void Awake() => instance = this;
    private void Update() => UpdateCrosshair(Player.m_localPlayer, 0f);

    /// <summary>The name of what the crosshair is on: nothing is hovered here.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        if (m_hoverName != null) m_hoverName.text = "";
    }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_combatHints;
    private bool m_enabled = true;
    private void Awake() => instance = this;
    private void Update() => UpdateHints();

    /// <summary>The combat hints show while the player holds a weapon.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateHints()
    {
        if (m_combatHints != null) m_combatHints.SetActive(m_enabled && Player.m_localPlayer != null && Player.m_localPlayer.GetCurrentWeapon() != null);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
    /// <summary>What the player was told, in order.</summary>
    public static readonly List<string> Messages = new List<string>();
}

public static class ZInput
{
    /// <summary>The mouse wheel this frame; the host turns it.</summary>
    public static float MouseScrollWheel;
    public static bool IsGamepadActive() => false;
    public static float GetMouseScrollWheel() => MouseScrollWheel;
    public static string KeyCodeToDisplayName(KeyCode k) => k.ToString();
}

public class Localization
{
    public static Localization instance = new Localization();
    public string Localize(string text) => text;
}

public static class TextInput { public static bool IsVisible() => false; }
public static class Menu { public static bool IsVisible() => false; }
public static class Minimap { public static bool IsOpen() => false; }
public static class InventoryGui { public static bool IsVisible() => false; }
public static class StoreGui { public static bool IsVisible() => false; }

public class StatusEffect : ScriptableObject { }

public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }

public class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType;
}

public enum DestructibleType { None, Default, Tree, Character }

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();
    public float m_exteriorRadius = 20f;
    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);
}

/// <summary>The game's grass: one spot a metre over the loaded ground, grown where the ground is found when the
/// system starts, and grown again around ResetGrass's centre once the ground there is rebuilt (at the frame's end).</summary>
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    /// <summary>The ground points of the spots that have grass.</summary>
    public readonly HashSet<Vector3> m_grass = new HashSet<Vector3>();
    private readonly List<(Vector3, float)> m_resets = new List<(Vector3, float)>();
    private void Awake() => instance = this;
    private void Start() { foreach (Heightmap h in Heightmap.GetAllHeightmaps()) Grow(h.transform.position, h.m_width * h.m_scale * 0.5f); }
    public void ResetGrass(Vector3 center, float radius) => m_resets.Add((center, radius));

    private void LateUpdate()
    {
        foreach ((Vector3 center, float radius) in m_resets) Grow(center, radius);
        m_resets.Clear();
    }

    private void Grow(Vector3 center, float radius)
    {
        for (float x = Mathf.Floor(center.x - radius) + 0.5f; x < center.x + radius; x++)
            for (float z = Mathf.Floor(center.z - radius) + 0.5f; z < center.z + radius; z++)
                if (GetGroundInfo(new Vector3(x, 0f, z), out Vector3 point, out _, out _, out _)) m_grass.Add(point);
                else m_grass.Remove(point);
    }

    /// <summary>The ground under p: false off the loaded terrain.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool GetGroundInfo(Vector3 p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome)
    {
        Heightmap.GetHeight(p, out float height);
        point = new Vector3(p.x, height, p.z);
        normal = Vector3.up;
        hmap = Heightmap.FindHeightmap(p);
        biome = Heightmap.FindBiome(p);
        return hmap != null;
    }
}
