/*
 * Gives the local player Snow for shovel swings in the Deep North. Bind creates the settings and
 * the set of item names. A Harmony prefix and postfix on Attack.DoMeleeAttack share the static
 * fields. The prefix clears s_pending, checks the character, item, attack, biome and shove mode,
 * then records the snow depth at the shovel point, whether a snowy piece is in reach and whether
 * the swing is strong. The postfix finds s_pending set, turns that record into Snow and updates
 * the counters Status reports.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace SnowDay
{
    // The Snow Shovel, used on deep snow in the Deep North, puts Snow in the
    // player's inventory. A swing gives "Snow per swing" from the depth knob
    // up, and the same again when a snow-covered building piece is in reach.
    // A swing the game counts as a strong snow-shovel swing gives "Snow per
    // strong swing" instead. The Snow Shovel's own swing isn't strong, so
    // that rate only matters for other tools listed under Shovel items.
    //
    // A swing that shoves the snow (`ShovelPlow.Shoves`) collects nothing.
    // The patch is on the game's own melee swing (`Attack.DoMeleeAttack`).
    [HarmonyPatch]
    internal static class ShovelCollect
    {
        internal const string Section = "4 - Shovel";

        internal static ConfigEntry<bool> Collect;
        internal static ConfigEntry<int> PerSwing;
        internal static ConfigEntry<int> PerStrongSwing;
        internal static ConfigEntry<float> MinDepth;
        internal static ConfigEntry<bool> FromRoofs;
        internal static ConfigEntry<string> Items;

        /// <summary>
        /// Set by the prefix and cleared by both halves, so the postfix acts at most once per
        /// watched swing.
        /// </summary>
        static bool s_pending;      // a swing at deep snow is being watched
        static bool s_roof;         // a snow-covered piece was in its reach
        static bool s_strong;       // the item's strong snow-shovel swing
        static float s_depth;       // the snow it met with
        /// <summary>
        /// Where the shovel met the snow; used only in logs.
        /// </summary>
        static Vector3 s_point;

        /// <summary>
        /// Session counters reported by Status.
        /// </summary>
        static int s_swings;
        static int s_collected;
        static int s_empty;

        internal static void Bind(ConfigFile cfg)
        {
            Collect = cfg.Bind(Section, "Collect snow", true, SnowDayPlugin.Host(
                "The Snow Shovel puts Snow in your inventory when it moves deep snow or snow on a roof. " +
                "With Shove on, that is the swing set as Collect under Shovel swing (by default the swing " +
                "made while crouching); the other swing shoves the snow. Off: the shovel only moves snow, as in the game."));
            PerSwing = cfg.Bind(Section, "Snow per swing", 1, SnowDayPlugin.Host(
                "Snow you get for each swing into deep snow (and as much again when a snowy roof is in reach).",
                new AcceptableValueRange<int>(0, 20)));
            PerStrongSwing = cfg.Bind(Section, "Snow per strong swing", 2, SnowDayPlugin.Host(
                "Snow for a swing the game counts as a strong snow-shovel swing. The Snow Shovel's own swing " +
                "isn't one; this is for other tools listed under Shovel items that have one.",
                new AcceptableValueRange<int>(0, 20)));
            MinDepth = cfg.Bind(Section, "Minimum depth", 0.2f, SnowDayPlugin.Host(
                "Swings where the snow is shallower than this, in metres, give no Snow (a roof still can).",
                new AcceptableValueRange<float>(0f, 2.1f)));
            FromRoofs = cfg.Bind(Section, "Snow from roofs", true, SnowDayPlugin.Host(
                "Shovelling a building piece with snow on it gives Snow too."));
            Items = cfg.Bind(Section, "Shovel items", "Shovel", SnowDayPlugin.Host(
                "Item prefab names that collect Snow, separated by commas. \"Shovel\" is the game's Snow Shovel."));
            // The set is rebuilt whenever the setting changes, so the prefix checks the current
            // list.
            s_items = SnowMath.NameList(Items.Value);
            Items.SettingChanged += delegate { s_items = SnowMath.NameList(Items.Value); };
        }

        internal static void Apply(Harmony h) => h.PatchAll(typeof(ShovelCollect));

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        [HarmonyPrefix]
        static void BeforeMelee(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            // Cleared first, so a swing that fails any check below leaves the postfix nothing from
            // an earlier swing.
            s_pending = false;
            if (!Collect.Value || ___m_character == null || ___m_character != Player.m_localPlayer) return;
            var prefab = ___m_weapon != null ? ___m_weapon.m_dropPrefab : null;
            // Matches the drop prefab's name against the Shovel items set.
            if (prefab == null || !s_items.Contains(prefab.name)) return;
            // The attack must be a snow-shovel attack with a positive radius.
            if (!__instance.m_snowShovel || __instance.m_snowShovelRadius <= 0f) return;
            if (EnvMan.instance == null || EnvMan.instance.GetCurrentBiome() != Heightmap.Biome.DeepNorth) return;
            if (ShovelPlow.Shoves(___m_character)) return;            // that swing shoves the snow
            Vector3 p = __instance.GetSnowShovelPoint();
            float r = __instance.m_snowShovelRadius;
            float d = 0f;
            float ground;
            // Depth is read only where the world generator reports Deep North and the point is at
            // most the radius above the terrain. Elsewhere it stays 0, but the swing is still
            // watched so a roof can count.
            if (WorldGenerator.IsDeepnorth(p.x, p.z) && Heightmap.GetHeight(p, out ground) && p.y - ground <= r)
                d = Snow.DepthAt(p);
            s_pending = true;
            s_depth = d;
            // The roof search runs only when roofs count.
            s_roof = FromRoofs.Value && SnowyPieceNear(p, r);
            s_strong = __instance.m_snowShovelStrong;
            s_point = p;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        [HarmonyPostfix]
        static void AfterMelee(Humanoid ___m_character)
        {
            if (!s_pending) return;
            // Reset at once, so the record is used for one swing only.
            s_pending = false;
            var p = ___m_character as Player;
            if (p == null) return;
            s_swings++;
            // The amount comes from SnowMath.SnowFromSwing, using the prefix's record and the
            // current settings.
            int give = SnowMath.SnowFromSwing(Collect.Value, s_depth, MinDepth.Value, s_roof, FromRoofs.Value,
                s_strong, PerSwing.Value, PerStrongSwing.Value);
            // Here the swing is counted but adds to neither the collected nor the empty total.
            if (give > 0 && SnowItem.Prefab == null)
            {
                Logs.Warn("shovel-noitem", "Shovel: the Snow item doesn't exist, so no Snow is given.", 60f);
                return;
            }
            if (give > 0)
            {
                // What gets counted and logged is the value Give returns, not the amount asked
                // for.
                give = SnowItem.Give(p, give);
                s_collected += give;
                Logs.Info("shovel", "Shovel: +" + give + " Snow (snow " + Snow.M(s_depth) + " deep at " + Snow.Pos(s_point)
                    + (s_roof ? ", a snowy roof in reach" : "") + ", strong " + (s_strong ? "yes" : "no") + ").", 10f);
            }
            else
            {
                s_empty++;
                Logs.Info("shovel-none", "Shovel: no Snow – only " + Snow.M(s_depth) + " of snow at " + Snow.Pos(s_point)
                    + " (minimum " + Snow.M(MinDepth.Value) + ")" + (FromRoofs.Value ? " and no snowy roof in reach." : "."), 10f);
            }
        }

        // A snow-covered building piece in the swing's reach, found with the
        // game's own snow-shovel ray mask when it has one.
        static Collider[] s_hits;
        /// <summary>
        /// -1 means the mask has not been looked up yet; it is resolved on the first search.
        /// </summary>
        static int s_rayMask = -1;
        static bool SnowyPieceNear(Vector3 p, float radius)
        {
            // The 64-slot buffer is made once and reused, so one search reports at most 64
            // colliders.
            if (s_hits == null) s_hits = new Collider[64];
            if (s_rayMask == -1)
            {
                // Reads the game's static ray-mask field by reflection; a missing field or a zero
                // value falls back to the piece, piece_nonsolid and terrain layers.
                int m = HarmonyLib.AccessTools.Field(typeof(Attack), "m_snowShovelRayMask")?.GetValue(null) is int f ? f : 0;
                s_rayMask = m != 0 ? m : LayerMask.GetMask("piece", "piece_nonsolid", "terrain");
            }
            int n = Physics.OverlapSphereNonAlloc(p, radius, s_hits, s_rayMask);
            for (int i = 0; i < n; i++)
            {
                var c = s_hits[i];
                var w = c != null ? c.GetComponentInParent<WearNTear>() : null;
                // A piece counts once its snow buildup reaches 0.25, and the first such hit ends
                // the search.
                if (w != null && w.m_snowBuildup >= 0.25f) return true;
            }
            return false;
        }

        internal static System.Collections.Generic.IEnumerable<string> Status()
        {
            // The first line shows the current settings and the second the session counters.
            yield return Collect.Value
                ? "Snow Shovel collects " + PerSwing.Value + " per swing (" + PerStrongSwing.Value + " strong) from " + Snow.M(MinDepth.Value)
                  + (FromRoofs.Value ? ", roofs too" : "") + ", items " + string.Join(",", s_items.ToArray())
                : "Snow Shovel collects nothing (off)";
            yield return "Shovel: " + s_swings + " swings in Deep North snow, " + s_collected + " Snow collected, "
                + s_empty + " swings without Snow this session.";
        }

        /// <summary>
        /// Empty and case-insensitive until Bind replaces it with the parsed setting.
        /// </summary>
        static System.Collections.Generic.HashSet<string> s_items = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    }
}
