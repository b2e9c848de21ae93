// Stand-in for the game's characters, items and databases: Character, Humanoid and Player (the local
// player, who places pieces from the hammer's table: the ghost's deep-snow check, the cost paid from
// the inventory, the placed piece told), the inventory, item drops with their shared data, the object
// database (items and terrain ops), Game, Utils and the camera.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class Utils
{
    /// <summary>The object's name without the "(Clone)" the copy got.</summary>
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
    public float m_worldLevelPieceHPMultiplier = 1f;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_flying;
    public float m_speed = 4f;
    public float m_deepSnowSlowMax = 0.5f;
    public float m_deepSnowSlowStartHeight = 0.5f;
    public float m_deepSnowSlowMaxHeight = 2.1f;
    public GameObject m_deepSnowWalkObj;
    public float m_deepSnowWalkObjDist = 1f;
    protected ZNetView m_nview;
    protected Heightmap.Biome m_lastBiome;
    protected Collider m_lastGroundCollider;
    protected float m_lastGroundTouch;
    protected Heightmap m_lastHeightmap;
    protected Vector3 m_lastGroundHeight;
    protected bool m_groundContact;
    protected Collider m_lowestContactCollider;
    protected float m_maxAirAltitude;
    protected Vector3 m_moveDir;
    private float m_fallSpeed;
    private static int s_groundMask;
    protected float m_health = 100f;
    protected Vector3 m_lastDeepSnowWalkPos;
    protected Vector3 m_currentVel;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    /// <summary>The physics step, then the game's own: what the character stands on, a landing, then walking.</summary>
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        // The stub moves the transform itself, with a fixed 9.81 fall and a downward ray for the
        // ground. The game's Character drives a Rigidbody through Unity's physics, so collisions,
        // slopes and jumps do not behave as in the game.
        Fall(dt);
        UpdateGroundContact(dt);
        UpdateWalking(dt);
    }

    // Falls, and stands on the highest of the terrain and the colliders under its feet (a half-metre step up).
    private void Fall(float dt)
    {
        if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "blocker");
        Vector3 p = transform.position;
        m_lastHeightmap = Heightmap.FindHeightmap(p);
        m_lastBiome = Heightmap.FindBiome(p);
        float ground = m_lastHeightmap != null && m_lastHeightmap.GetWorldHeight(p, out float h) ? h : float.NegativeInfinity, terrain = ground;
        Collider under = null;
        if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 100f, s_groundMask) && hit.point.y >= ground)
        {
            ground = hit.point.y;
            under = hit.collider;
        }
        m_fallSpeed += 9.81f * dt;
        float y = p.y - m_fallSpeed * dt;
        m_groundContact = y <= ground;
        if (m_groundContact)
        {
            y = ground;
            m_fallSpeed = 0f;
            m_lowestContactCollider = m_lastGroundCollider = under;
            m_lastGroundHeight = new Vector3(p.x, float.IsNegativeInfinity(terrain) ? ground : terrain, p.z);   // the terrain's, which the snow lies on
        }
        else m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
        transform.position = new Vector3(p.x, y, p.z);
    }

    /// <summary>A landing in deep snow after a fall of more than 0.8 m leaves the deep-snow walk object.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateGroundContact(float dt)
    {
        m_lastGroundTouch = m_groundContact ? 0f : m_lastGroundTouch + dt;
        if (!m_groundContact) return;
        Vector3 p = transform.position;
        if (m_maxAirAltitude - p.y > 0.8f && m_lastBiome == Heightmap.Biome.DeepNorth && m_deepSnowSlowMax > 0f && m_deepSnowWalkObj != null && SnowDepth(p) > m_deepSnowSlowStartHeight)
            LeaveTrail(p);
        m_maxAirAltitude = p.y;
    }

    /// <summary>Walks along the move direction; deep snow slows by its depth over the feet and leaves the walk object along the way.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateWalking(float dt)
    {
        float slow = 0f;
        if (m_lastBiome == Heightmap.Biome.DeepNorth && m_lastGroundTouch < 0.2f && m_lastHeightmap != null)
            slow = Mathf.Min(1f, Mathf.Clamp01((SnowDepth(transform.position) - m_deepSnowSlowStartHeight) / (m_deepSnowSlowMaxHeight - m_deepSnowSlowStartHeight)) * m_deepSnowSlowMax);
        m_currentVel = m_moveDir * m_speed * GetAttackSpeedFactorMovement() * (1f - slow);
        transform.position += m_currentVel * dt;
        if (slow > 0f && m_deepSnowWalkObj != null && Vector3.Distance(m_lastDeepSnowWalkPos, transform.position) > m_deepSnowWalkObjDist)
            LeaveTrail(transform.position);
    }

    private void LeaveTrail(Vector3 p)
    {
        Instantiate(m_deepSnowWalkObj, p, Quaternion.identity);
        m_lastDeepSnowWalkPos = p;
    }

    // How deep the feet are under the snow's top.
    private float SnowDepth(Vector3 p) => m_lastGroundHeight.y + m_lastHeightmap.GetCultivationMask(p) * m_deepSnowSlowMaxHeight - p.y;

    public virtual float GetAttackSpeedFactorMovement() => 1f;

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public bool HaveRider() => m_rider != null;
    public bool IsDead() => m_health <= 0f;
    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public float GetHeight() => GetComponent<CapsuleCollider>() is CapsuleCollider c ? c.height : 1.8f;
    public float GetRadius() => GetComponent<CapsuleCollider>() is CapsuleCollider c ? c.radius : 0.5f;
    public Vector3 GetVelocity() => m_currentVel;
    public bool IsOnGround() => m_groundContact;
    /// <summary>
    /// This always returns false here, unlike the game, where it reports whether the character is
    /// attached to something such as a chair or a bed.
    /// </summary>
    public bool IsAttached() => false;
    public bool IsRiding() => m_mount != null;

    /// <summary>Gets on a creature to ride it (null: gets off).</summary>
    public void Ride(Character mount)
    {
        if (m_mount != null) m_mount.m_rider = null;
        m_mount = mount;
        if (mount != null) mount.m_rider = this;
    }
    private Character m_rider, m_mount;
    /// <summary>
    /// InWater, IsSwimming, IsDebugFlying, IsTeleporting, InCutscene, InIntro and IsSleeping always
    /// return false here. In the game each of them reads the character's actual state.
    /// </summary>
    public bool InWater() => false;
    public bool IsSwimming() => false;
    public bool IsDebugFlying() => false;
    public bool IsTeleporting() => false;
    public bool InCutscene() => false;
    public bool InIntro() => false;
    public bool IsSleeping() => false;
    public bool IsOnHeightmap() => m_lastHeightmap != null;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_legItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    /// <summary>Legs go into the legs slot, anything else into the right hand; the look follows.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // Legs go to the legs slot and every other item goes to the right hand. The game picks the
        // slot by item type (left hand, two-handed, helmet, chest, shoulder, utility and so on)
        // and may refuse to equip.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs) { UnequipItem(m_legItem); m_legItem = item; }
        else { UnequipItem(m_rightItem); m_rightItem = item; }
        item.m_equipped = true;
        SetVisual();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_legItem == item) m_legItem = null;
        if (m_rightItem == item) m_rightItem = null;
        item.m_equipped = false;
        SetVisual();
    }

    private void SetVisual()
    {
        VisEquipment vis = GetComponent<VisEquipment>();
        if (vis == null) return;
        vis.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
        vis.SetLegItem(m_legItem?.m_dropPrefab != null ? m_legItem.m_dropPrefab.name : "");
    }
    public bool IsBlocking() => m_blocking;
    /// <summary>
    /// This always returns 1 here, unlike the game's Humanoid, where the attack in progress can
    /// lower movement speed.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override float GetAttackSpeedFactorMovement() => 1f;

    /// <summary>A swing of the weapon in hand: its attack (or secondary attack) strikes at once.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null) return false;
        // The clone strikes at once here. The game starts an animation and lands the hit from an
        // animation event, after checking stamina and the time since the last attack.
        attack = attack.Clone();
        attack.m_character = this;
        attack.m_weapon = weapon;
        attack.DoMeleeAttack();
        return true;
    }
    public bool IsCrouching() => m_crouch;
    protected bool m_blocking, m_crouch;
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits, MoreSnow }

    public static Player m_localPlayer;
    public static bool m_debugMode;
    public float m_maxPlaceDistance = 5f;
    public string m_playerName = "Player";
    private static readonly List<Player> s_players = new List<Player>();
    public Transform m_eye;
    public float m_deepSnowBuildHeight = 0.3f;
    public GameObject m_snowShovelDefault;
    public GameObject m_snowShovelStrong;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private bool m_noPlacementCost;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_eye == null) m_eye = transform;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    /// <summary>This frame's controls from the player's input: what is held now and what was pressed.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun)
    {
        m_moveDir = movedir;
        m_attack = attack; m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack; m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = blockHold;
        m_crouch = crouch;
        if (attack || secondaryAttack) StartAttack(null, secondaryAttack);
    }

    private bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold;
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);
    /// <summary>
    /// This always returns false here. In the game it is true while the build tool is out and a
    /// piece is being placed.
    /// </summary>
    public bool InPlaceMode() => false;
    /// <summary>
    /// The text is only added to MessageHud.Messages here, and the message type, amount and icon
    /// are ignored. The game shows the message on the HUD through MessageHud.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool queued = false)
        => MessageHud.Messages.Add(msg);
    public void SetNoPlacementCost(bool on) => m_noPlacementCost = on;
    public PlacementStatus GetPlacementStatus() => m_placementStatus;

    /// <summary>
    /// Builds as the hammer does: the ghost of the piece is put at the spot and checked, then the
    /// piece is placed and its cost paid. False when the ghost says no or the cost can't be paid.
    /// </summary>
    public bool TryPlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = Instantiate(piece.gameObject, pos, rot);
        m_placementGhost.name = piece.gameObject.name;
        UpdatePlacementGhost(false);
        ZNetScene.instance.Destroy(m_placementGhost);
        m_placementGhost = null;
        if (m_placementStatus != PlacementStatus.Valid) return false;
        if (!m_noPlacementCost && !HaveRequirements(piece)) return false;
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources);
        PlacePiece(piece, pos, rot, true);
        return true;
    }

    /// <summary>The ghost's checks: its biome, its station, and the snow under it.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) { m_placementStatus = PlacementStatus.Invalid; return; }
        Piece ghost = m_placementGhost.GetComponent<Piece>();
        Vector3 p = m_placementGhost.transform.position;
        // Only the enabled flag, the biome, the station and the snow depth are checked here. The
        // game also checks things such as no-build zones, private areas, free space, dungeons and
        // cultivated or dirt ground before it calls a spot valid.
        m_placementStatus = PlacementStatus.Valid;
        if (ghost == null || !ghost.m_enabled) m_placementStatus = PlacementStatus.Invalid;
        else if (ghost.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(p) & ghost.m_onlyInBiome) == 0) m_placementStatus = PlacementStatus.WrongBiome;
        else if (ghost.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(ghost.m_craftingStation.m_name, p) == null) m_placementStatus = PlacementStatus.ExtensionMissingStation;
        else if (!ghost.m_allowedInDeepSnow && Heightmap.FindHeightmap(p) is Heightmap hm && hm.GetCultivationMask(p) > m_deepSnowBuildHeight) m_placementStatus = PlacementStatus.MoreSnow;
    }

    public bool HaveRequirements(Piece piece)
        => piece.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    private void ConsumeResources(Piece.Requirement[] requirements)
    {
        foreach (Piece.Requirement r in requirements)
            if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
    }

    /// <summary>Puts the piece into the world and tells its parts that they were placed.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        placed?.SetCreator(ZDOMan.GetSessionID());
        foreach (IPlaced p in go.GetComponentsInChildren<IPlaced>()) p.OnPlaced();
        placed?.m_placeEffect?.Create(pos, rot);
    }

    /// <summary>The hammer takes a piece down: it is told, its cost dropped, and it goes.</summary>
    public bool RemovePiece(Piece piece)
    {
        if (piece == null) return false;
        foreach (IRemoved r in piece.GetComponentsInChildren<IRemoved>()) r.OnRemoved();
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Destroy(null, false);
        else { piece.DropResources(); ZNetScene.instance.Destroy(piece.gameObject); }
        return true;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width, m_height;

    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetHeight() => m_height;
    /// <summary>
    /// The quality and world-level arguments are ignored, so every stack with the name is counted.
    /// The game's CountItems can filter by quality and world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    /// <summary>Adds what fits: onto stacks of the same item, then into empty slots. False when none fits.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData had in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack < i.m_shared.m_maxStackSize))
        {
            int put = Math.Min(left, had.m_shared.m_maxStackSize - had.m_stack);
            had.m_stack += put;
            left -= put;
            if (left == 0) return true;
        }
        int start = left;
        while (left > 0 && GetEmptySlots() > 0)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        item.m_stack = left;
        return left < start;
    }

    /// <summary>Makes the item from its prefab and adds as much of amount as fits; the added part, or null.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        int before = CountItems(item.m_shared.m_name);
        AddItem(item);
        return CountItems(item.m_shared.m_name) > before ? item : null;
    }

    /// <summary>
    /// As in CountItems, the quality and world-level arguments are ignored here. Stacks of the name
    /// are taken in list order until the amount is removed, and any stack that reaches zero is
    /// removed from the inventory.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData i in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
            if (amount <= 0) return;
        }
    }

    public void RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public bool m_teleportable = true;
            public float m_movementModifier;
            public int m_value;
            public float m_armor;
            public float m_armorPerLevel;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public Attack m_attack;
            public Attack m_secondaryAttack;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            return copy;
        }
        /// <summary>The item's tooltip text.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool showWeight)
            => item.m_shared.m_description + "\n$item_durability: " + Mathf.RoundToInt(item.m_durability) + "/" + Mathf.RoundToInt(item.GetMaxDurability());
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
    }

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) m_itemByHash[item.name.GetStableHashCode()] = item;
        foreach (TerrainOp op in m_terrainOps) m_terrainOpsByHash[op.gameObject.name.GetStableHashCode()] = op;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    public int GetPrefabHash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();
    public bool TryGetTerrainOp(string name, out TerrainOp op) => m_terrainOpsByHash.TryGetValue(name.GetStableHashCode(), out op);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

/// <summary>The camera behind the local player: pulled in by what blocks it, and lifted off the Deep North's snow.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public LayerMask m_blockCameraMask;
    public float m_zoomSens = 10f;
    public float m_raycastWidth = 0.35f;
    public float m_nearClipPlaneMin = 0.1f;
    public float m_nearClipPlaneMax = 0.5f;
    public float m_heightCheckDist = 0.3f;
    public float m_snowAvoidanceInertia = 0.1f;
    private Camera m_camera;
    private bool m_freeFly;
    private float m_distance = 4f;
    private float m_snowDistTarget, m_snowDist;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");   // the ground, rocks, trees and building pieces
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player p = Player.m_localPlayer;
        if (p == null || m_freeFly) return;
        Vector3 eye = p.m_eye.position, back = -p.m_eye.forward;
        float distance = RayTestPoint(eye, eye + Vector3.up * m_heightCheckDist, back, m_distance, out float d) ? d : m_distance;
        if (m_snowDistTarget != 0f)
        {
            m_snowDist += (m_snowDistTarget - m_snowDist) * m_snowAvoidanceInertia;
            distance = Mathf.Min(distance, m_snowDist);
        }
        transform.position = eye + back * distance;
        transform.rotation = Quaternion.LookRotation(-back);
    }

    /// <summary>How far back the camera can go: three sphere casts and a ray; then where the Deep North's snow along the way begins, which UpdateCamera eases the camera to.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool RayTestPoint(Vector3 point, Vector3 offsetedPoint, Vector3 dir, float maxDist, out float distance)
    {
        distance = maxDist;
        if (Physics.SphereCast(offsetedPoint, m_raycastWidth, dir, out RaycastHit hit, maxDist, m_blockCameraMask)) distance = Mathf.Min(distance, hit.distance);
        if (Physics.SphereCast(point, m_raycastWidth, dir, out hit, maxDist, m_blockCameraMask)) distance = Mathf.Min(distance, hit.distance);
        if (Physics.SphereCast(point, m_raycastWidth * 0.5f, dir, out hit, maxDist, m_blockCameraMask)) distance = Mathf.Min(distance, hit.distance);
        if (Physics.Raycast(point, dir, out hit, maxDist, m_blockCameraMask)) distance = Mathf.Min(distance, hit.distance);
        m_snowDistTarget = 0f;
        for (float at = 0.5f; at <= distance; at += 0.5f)
        {
            Vector3 q = point + dir * at;
            Heightmap hm = Heightmap.FindHeightmap(q);
            if (hm == null || !hm.GetWorldHeight(q, out float ground) || q.y > ground + hm.GetCultivationMask(q) * 2f) continue;
            m_snowDistTarget = at;
            break;
        }
        return distance < maxDist;
    }
}

public class FootStep : MonoBehaviour
{
    public enum GroundMaterial { None = 0, Default = 1, Water = 2, Stone = 4, Wood = 8, Snow = 16, Mud = 32, Grass = 64, GenericGround = 128, Metal = 256, Tar = 512, Ashlands = 1024, Lava = 2048 }
}

public class FootStepCollider : MonoBehaviour
{
    public FootStep.GroundMaterial m_material;
}

/// <summary>The creatures' navigation mesh; building a tile reads the colliders around it.</summary>
public class Pathfinding : MonoBehaviour
{
    public static Pathfinding instance;
    public LayerMask m_layers;
    private void Awake() => instance = this;
    /// <summary>
    /// This does nothing here. In the game, BuildTile gathers the colliders on the mask around a
    /// tile and builds the creatures' navigation mesh from them.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void BuildTile() { }
}
