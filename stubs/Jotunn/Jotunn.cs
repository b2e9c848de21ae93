// Stand-in for Jotunn: the managers the plug-in calls (prefabs, items, pieces, console commands,
// translations, config sync, icon rendering), its configs and entities. Custom items and pieces are
// copies of the game's prefabs, registered with the stand-in game when the host raises Jotunn's events
// in the game's order (VanillaPrefabsAvailable, RegisterItems, RegisterPieces).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public int? Order;
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public static class PieceCategories
    {
        public const string DeepNorth = "DeepNorth";
    }

    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public class RequirementConfig
    {
        public string Item = "";
        public int Amount = 1;
        public int AmountPerLevel;
        public bool Recover = true;

        internal Piece.Requirement Make()
        {
            GameObject item = PrefabManager.Instance.GetPrefab(Item);
            return new Piece.Requirement { m_resItem = item != null ? item.GetComponent<ItemDrop>() : null, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public string[] Usage;
        public bool Enabled = true;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public int Amount = 1;
        public float Weight = -1f;
        public Sprite[] Icons;
        public bool Enabled = true;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        internal string Category { get; }
        internal PieceConfig Config { get; }

        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            PieceTable = config.PieceTable;
            Category = config.Category;
            Config = config;
            if (Piece == null) return;
            if (config.Name != null) Piece.m_name = config.Name;
            if (config.Description != null) Piece.m_description = config.Description;
            Piece.m_enabled = config.Enabled;
        }
    }

    public class CustomRecipe
    {
        public Recipe Recipe { get; }
        public CustomRecipe(Recipe recipe) { Recipe = recipe; }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }
        internal ItemConfig Config { get; }

        public CustomItem(string name, string baseName, ItemConfig config)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            Config = config;
            if (ItemDrop == null) return;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (config.Name != null) shared.m_name = config.Name;
            if (config.Description != null) shared.m_description = config.Description;
            if (config.Icons != null) shared.m_icons = config.Icons;
            if (config.Weight >= 0f) shared.m_weight = config.Weight;
            if (config.CraftingStation != null || config.Requirements.Length > 0)
            {
                Recipe r = ScriptableObject.CreateInstance<Recipe>();
                r.name = "Recipe_" + name;
                r.m_item = ItemDrop;
                r.m_amount = config.Amount;
                r.m_enabled = config.Enabled;
                r.m_minStationLevel = config.MinStationLevel;
                Recipe = new CustomRecipe(r);
            }
        }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> m_texts = new Dictionary<string, Dictionary<string, string>>();
        public void AddTranslation(in string language, Dictionary<string, string> texts)
        {
            if (!m_texts.TryGetValue(language, out Dictionary<string, string> had)) m_texts[language] = had = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in texts) had[kv.Key] = kv.Value;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        /// <summary>The host's call once the game's prefabs exist.</summary>
        public static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public void AddPrefab(GameObject prefab)
        {
            m_prefabs[prefab.name] = prefab;
            ZNetScene.instance?.AddPrefab(prefab);
        }

        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject p) && p != null) return p;
            p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (p == null && ObjectDB.instance != null) p = ObjectDB.instance.GetItemPrefab(name);
            return p ?? Cache.GetPrefab<GameObject>(name);
        }

        /// <summary>A copy of a prefab, kept under an inactive holder so that it doesn't wake.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (original == null) return null;
            if (m_container == null) { m_container = new GameObject("Jotunn_Prefabs"); m_container.SetActive(false); }
            GameObject copy = Object.Instantiate(original, m_container.transform);
            copy.name = name;
            return copy;
        }

        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object
                => Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == name);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;
        private readonly List<CustomItem> m_items = new List<CustomItem>();

        /// <summary>
        /// Returns true for every item here, even a repeat or one whose cloned prefab came back
        /// null; Jotunn's ItemManager logs a warning and returns false for a duplicate or invalid
        /// item.
        /// </summary>
        public bool AddItem(CustomItem item) { m_items.Add(item); return true; }

        /// <summary>The host's call once the ObjectDB exists: custom items and their recipes go in, then the event.</summary>
        public static void RegisterItems()
        {
            ObjectDB db = ObjectDB.instance;
            foreach (CustomItem item in Instance.m_items)
            {
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
                ZNetScene.instance?.AddPrefab(item.ItemPrefab);
                Recipe r = item.Recipe?.Recipe;
                if (r != null && !db.m_recipes.Contains(r))
                {
                    GameObject station = PrefabManager.Instance.GetPrefab(item.Config.CraftingStation ?? "");
                    r.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
                    r.m_resources = item.Config.Requirements.Select(q => q.Make()).ToArray();
                    db.m_recipes.Add(r);
                }
            }
            db.UpdateRegisters();
            OnItemsRegistered?.Invoke();
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public static event Action OnPiecesRegistered;
        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> m_categories = new Dictionary<string, Piece.PieceCategory>();

        /// <summary>
        /// Returns true for every piece here, duplicates and pieces with a null prefab included;
        /// Jotunn's PieceManager logs a warning and returns false for a duplicate or invalid piece.
        /// </summary>
        public bool AddPiece(CustomPiece piece) { m_pieces.Add(piece); return true; }
        public List<CustomPiece> Pieces => m_pieces;

        public PieceTable GetPieceTable(string name)
        {
            GameObject go = PrefabManager.Instance.GetPrefab(name);
            if (go == null && ObjectDB.instance != null)
                go = ObjectDB.instance.m_items.Select(i => i.GetComponentInChildren<PieceTable>(true)).FirstOrDefault(t => t != null && t.name == name)?.gameObject;
            return go != null ? go.GetComponent<PieceTable>() : null;
        }

        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!m_categories.TryGetValue(name, out Piece.PieceCategory c))
                m_categories[name] = c = (Piece.PieceCategory)((int)Piece.PieceCategory.Max + 1 + m_categories.Count);
            return c;
        }

        /// <summary>The host's call once the piece tables exist: custom pieces go into their tables, then the event.</summary>
        public static void RegisterPieces()
        {
            foreach (CustomPiece piece in Instance.m_pieces)
            {
                PieceTable table = Instance.GetPieceTable(piece.PieceTable);
                if (piece.Category != null) piece.Piece.m_category = Instance.AddPieceCategory(piece.Category);
                if (piece.Config.CraftingStation != null)
                {
                    GameObject station = PrefabManager.Instance.GetPrefab(piece.Config.CraftingStation);
                    piece.Piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
                }
                if (piece.Config.Requirements.Length > 0) piece.Piece.m_resources = piece.Config.Requirements.Select(q => q.Make()).ToArray();
                if (table != null && !table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
                ZNetScene.instance?.AddPrefab(piece.PiecePrefab);
            }
            OnPiecesRegistered?.Invoke();
        }
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        private readonly List<ConsoleCommand> m_commands = new List<ConsoleCommand>();
        public void AddConsoleCommand(ConsoleCommand command) { m_commands.Add(command); Terminal.AddCommand(command.Name, command.Help, command.Run); }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization m_localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => m_localization;
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        /// <summary>
        /// Nothing in this stub raises this event, so its handlers never run; Jotunn raises it
        /// whenever synchronized configuration values arrive.
        /// </summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
    }

    /// <summary>Icons are drawn from a prefab; nothing draws here, so the icon is a blank of the asked size.</summary>
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public class RenderRequest
        {
            public GameObject Target { get; }
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public RenderRequest(GameObject target) { Target = target; }
        }

        public Sprite Render(RenderRequest request)
        {
            Texture2D t = new Texture2D(request.Width, request.Height, TextureFormat.RGBA32, false);
            return Sprite.Create(t, new Rect(0, 0, request.Width, request.Height), new Vector2(0.5f, 0.5f));
        }
    }
}

namespace Jotunn.Utils
{
    public enum AdminOnlyStrictness { IfOnServer, Always }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public AdminOnlyStrictness EnforceAdminOnly { get; }
        public SynchronizationModeAttribute(AdminOnlyStrictness strictness) { EnforceAdminOnly = strictness; }
    }

    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped here; Jotunn keeps them as the EnforceModOnClients and
        /// EnforceVersion properties that its version check reads.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { }
    }
}

namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
    }
}

namespace Jotunn
{
    public static class Logger
    {
        public static void LogInfo(object data) => Debug.Log(data);
        public static void LogWarning(object data) => Debug.LogWarning(data);
    }
}
