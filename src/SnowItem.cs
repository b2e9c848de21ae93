using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SnowDay
{
    /// <summary>
    /// The Snow item: what the shovel collects, what snow blocks cost and what shaped snow is paid
    /// with. A copy of a stackable game item, made once the vanilla prefabs exist.
    /// </summary>
    internal static class SnowItem
    {
        internal const string PrefabName = "sylero_sd_Snow";
        internal const string NameToken = "$item_sylero_sd_snow";
        private static readonly string[] Bases = { "Stone" };

        internal static GameObject Prefab;

        internal static void Apply()
        {
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", new Dictionary<string, string>
            {
                { "item_sylero_sd_snow", "Snow" },
                { "item_sylero_sd_snow_description", "Packed snow, shovelled up in the Deep North. It builds snow blocks and shapes solid snow." }
            });
            PrefabManager.OnVanillaPrefabsAvailable += Make;
        }

        private static void Make()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Make;
            foreach (string from in Bases)
            {
                GameObject p = PrefabManager.Instance.GetPrefab(from);
                ItemDrop drop = p != null ? p.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData.m_shared.m_maxStackSize <= 1) continue;
                CustomItem item = new CustomItem(PrefabName, from, new ItemConfig { Name = NameToken, Description = NameToken + "_description" });
                ItemManager.Instance.AddItem(item);
                Prefab = item.ItemPrefab;
                Logs.Always("Snow: item " + PrefabName + " made from the game's " + from + " (stacks of " + drop.m_itemData.m_shared.m_maxStackSize + ").");
                return;
            }
            Logs.Warn("snow-item", "Snow: none of the game's stackable items (" + string.Join(", ", Bases) + ") was found, so there is no Snow item.");
        }

        /// <summary>Puts up to count Snow into the player's inventory; how many went in (fewer when it is full).</summary>
        internal static int Give(Player player, int count)
        {
            if (Prefab == null || player == null || count <= 0) return 0;
            Inventory inventory = player.GetInventory();
            int before = inventory.CountItems(NameToken);
            inventory.AddItem(Prefab, count);
            return inventory.CountItems(NameToken) - before;
        }
    }
}
