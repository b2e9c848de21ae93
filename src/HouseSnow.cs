/*
 * Lets pieces be placed in deep snow, clears the snow under newly placed fires, and can stop fires
 * melting snow, all through Harmony patches on the game's Player and Fireplace methods. Before
 * each placement-ghost update, the ghost's deep-snow flag is set from the option. After a local
 * placement, a fire's placed instance is found as the last entry of the game's piece list, and one
 * of a set of prebuilt terrain-paint ops, sized to its footprint, is spawned under it. The ops are
 * built once when the vanilla prefabs exist, and are put into the ObjectDB then and again before
 * each use. Bind must run before any patch fires, since the patches read the entries without a
 * null check.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace SnowDay
{
    /// <summary>
    /// Houses in the snow. Every piece can be placed in deep snow, a fire placed in deep snow
    /// clears the snow under it and a little around it, and fires melting the snow around them
    /// can be switched off.
    /// </summary>
    internal static class HouseSnow
    {
        internal const string Section = "2 - Houses";
        /// <summary>
        /// Each op's name is this prefix plus its radius times ten, rounded; a 1.5 m radius gets 15
        /// appended.
        /// </summary>
        internal const string ClearOpPrefix = "sylero_sd_snow_clear_";

        internal static ConfigEntry<bool> BuildInDeepSnow;
        internal static ConfigEntry<bool> ClearUnderFires;
        internal static ConfigEntry<float> ClearMargin;
        internal static ConfigEntry<bool> FiresMelt;

        /// <summary>
        /// Cache of the current ghost, so its Piece is looked up and its own flag read only once
        /// per new ghost object.
        /// </summary>
        private static GameObject s_ghost;
        private static Piece s_ghostPiece;
        /// <summary>
        /// The ghost's own deep-snow flag as first seen, before this code writes to it; it lets the
        /// option turn off cleanly.
        /// </summary>
        private static bool s_ghostOwn;
        /// <summary>
        /// Session counters read only by Status; nothing resets them.
        /// </summary>
        private static int s_placedInSnow;
        private static int s_firesCleared;
        private static int s_meltSkipped;

        internal static void Bind(ConfigFile cfg)
        {
            BuildInDeepSnow = cfg.Bind(Section, "Build in deep snow", true, SnowDayPlugin.Host(
                "Every piece can be placed in deep snow. Off: as in the game, most pieces need the snow shovelled away first (\"Too much snow\").", null));
            ClearUnderFires = cfg.Bind(Section, "Clear snow under new fires", true, SnowDayPlugin.Host(
                "A fire, brazier, torch or anything else that burns, placed in deep snow, clears the snow under it and a little around it, so it isn't buried. Only when it stands on or in the snow, not on a floor above it. Floors and other pieces never clear the snow under them. Off: fires are placed into the snow as in the game.", null));
            // Range 0 to 3 metres; the value feeds SnowMath.FireRadius for every cleared fire.
            ClearMargin = cfg.Bind(Section, "Fire clear margin", 0.5f, SnowDayPlugin.Host(
                "How far beyond a new fire's edge the snow is cleared, in metres. The snow then slopes back up over about one more metre.",
                new AcceptableValueRange<float>(0f, 3f)));
            FiresMelt = cfg.Bind(Section, "Fires melt snow", true, SnowDayPlugin.Host(
                "Burning fires in the Deep North slowly melt the snow around them, as in the game. Off: fires never melt the snow around them.", null));
        }

        internal static void Apply(Harmony h)
        {
            h.PatchAll(typeof(HouseSnow));
            // The clearing ops are made once the vanilla prefabs exist, and added to the game's op list once items are registered.
            PrefabManager.OnVanillaPrefabsAvailable += MakeClearOps;
            // The bool result is dropped here; ClearUnder calls EnsureClearOps again, so an
            // ObjectDB that isn't ready yet is retried at the next fire.
            ItemManager.OnItemsRegistered += () => EnsureClearOps();
        }

        // ---- the ghost the player is holding -------------------------------------------------

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost"), HarmonyPrefix]
        private static void BeforeGhost(GameObject ___m_placementGhost)
        {
            if (___m_placementGhost == null) return;
            // The cast to object makes this a reference comparison, bypassing UnityEngine.Object's
            // overloaded equality, so a new ghost object always refreshes the cache.
            if ((object)___m_placementGhost != (object)s_ghost)
            {
                s_ghost = ___m_placementGhost;
                s_ghostPiece = s_ghost.GetComponent<Piece>();
                s_ghostOwn = s_ghostPiece != null && s_ghostPiece.m_allowedInDeepSnow;
            }
            if (s_ghostPiece == null) return;
            // With the option off, a piece keeps only the flag it came with, so the game's own
            // refusal returns.
            bool wanted = BuildInDeepSnow.Value || s_ghostOwn;
            // Written only on a change, so the flag isn't rewritten on every frame.
            if (s_ghostPiece.m_allowedInDeepSnow != wanted) s_ghostPiece.m_allowedInDeepSnow = wanted;
        }

        // ---- after any placement -------------------------------------------------------------

        [HarmonyPatch(typeof(Player), "PlacePiece"), HarmonyPostfix]
        private static void AfterPlacePiece(Player __instance, Piece piece, Vector3 pos)
        {
            // Placements by other players are ignored, so counters and clearing follow the local
            // player only.
            if (__instance == null || __instance != Player.m_localPlayer || piece == null) return;
            if (!Snow.DeepSnowHere(pos)) return;
            float depth = Snow.DepthAt(pos);
            if (depth <= 0f) return;
            // On the ground means no higher above the ground than the snow depth plus half a
            // metre. With ground 10 and depth 1.2, a pos.y of 11.5 is 1.5 ≤ 1.7 and counts; a
            // pos.y of 12 is 2.0 and doesn't.
            bool onTheGround = pos.y - Snow.GroundAt(pos) <= depth + 0.5f;

            // Counts only placements the game itself would have refused: on the ground, a piece
            // not already allowed in deep snow, and GAt above the player's build height.
            if (BuildInDeepSnow.Value && onTheGround && !piece.m_allowedInDeepSnow
                && Snow.GAt(pos) > __instance.m_deepSnowBuildHeight)
            {
                s_placedInSnow++;
                Logs.Info("build", "Building: " + piece.gameObject.name + " placed at " + Snow.Pos(pos)
                    + " where the snow is " + Snow.M(depth) + " deep (the game asks for shovelling first).", every: 10f);
            }

            // A burning thing placed in deep snow clears the snow under it, so the fire isn't buried.
            // Only on the ground (never a floor standing above the snow), and never
            // a piece that isn't a fireplace.
            if (ClearUnderFires.Value && piece.GetComponentInChildren<Fireplace>(true) != null)
            {
                // The piece passed in is matched by prefab name, so the placed instance has to be
                // looked up; ClearUnder repeats the height test from that instance's own position.
                GameObject placed = Newest(piece, pos);
                if (placed != null) ClearUnder(placed, depth);
            }
        }

        /// <summary>The last piece the game added to its list: the one the confirmation just placed.</summary>
        private static GameObject Newest(Piece prefab, Vector3 pos)
        {
            // Read by reflection on each call; a missing field gives null, and so no clearing.
            List<Piece> all = AccessTools.Field(typeof(Piece), "s_allPieces")?.GetValue(null) as List<Piece>;
            if (all == null || all.Count == 0) return null;
            // Relies on the new piece being the last one added; it is accepted only with the same
            // prefab name and within 0.1 m of pos (squared distance 0.01).
            Piece newest = all[all.Count - 1];
            if (newest == null || Utils.GetPrefabName(newest.gameObject) != prefab.gameObject.name
                || (newest.transform.position - pos).sqrMagnitude > 0.01f)
            {
                Logs.Info("fire-find", "Fires: couldn't find the " + prefab.gameObject.name + " just placed at "
                    + Snow.Pos(pos) + " (another mod placed it?), so no snow is cleared under it.", every: 10f);
                return null;
            }
            return newest.gameObject;
        }

        /// <summary>
        /// Clear the snow under a fire that has just been placed into the snow, so it isn't buried.
        /// Nothing is cleared when the fire stands above the snow, on a floor or other structure.
        /// </summary>
        private static void ClearUnder(GameObject fire, float depth)
        {
            Vector3 fp = fire.transform.position;
            float ground = Snow.GroundAt(fp);
            string name = Utils.GetPrefabName(fire);
            // The same half-metre rule as AfterPlacePiece, now measured from the placed instance
            // rather than the placement point.
            if (fp.y - ground > depth + 0.5f)
            {
                // Standing on a floor or high structure: there is no snow under it to clear.
                Logs.Info("fire-high", "Fires: " + name + " at " + Snow.Pos(fp) + " stands " + Snow.M(fp.y - ground)
                    + " above the ground, over the " + Snow.M(depth) + " of snow: nothing cleared.", every: 10f);
                return;
            }
            Bounds foot = Footprint(fire, out bool any);
            // The op is centred at ground height under the footprint's centre, or under the
            // transform when nothing was found.
            Vector3 centre = any ? new Vector3(foot.center.x, ground, foot.center.z) : new Vector3(fp.x, ground, fp.z);
            // With no footprint, half-extents of 0.5 m on each axis stand in; only x and z matter,
            // as the clearing is flat.
            float need = SnowMath.FireRadius(any ? foot.extents.x : 0.5f, any ? foot.extents.z : 0.5f, ClearMargin.Value);
            int size = SnowMath.ClearSizeIndex(need);
            // Registering before each use makes sure the zone's ObjectDB knows the op; s_ops[size]
            // may still be null if building stopped partway.
            GameObject op = EnsureClearOps() ? s_ops[size] : null;
            if (op == null)
            {
                Logs.Warn("fire-noop", "Fires: the snow-clearing terrain op isn't ready, so no snow is cleared under " + name + ".");
                return;
            }
            // The spawned copy carries the paint settings from MakeClearOps, so one instantiate is
            // all this code does.
            UnityEngine.Object.Instantiate(op, centre, Quaternion.identity);
            s_firesCleared++;
            Logs.Info("fire-clear", "Fires: cleared the snow under " + name + " at " + Snow.Pos(centre)
                + ": " + Snow.M(SnowMath.ClearSizes[size]) + " round (needed " + Snow.M(need) + "), then sloping back up over "
                + Snow.M(1f) + "; the snow there was " + Snow.M(depth) + " deep.");
        }

        /// <summary>The fire's footprint: its colliders, or its renderers when it has none.</summary>
        private static Bounds Footprint(GameObject go, out bool any)
        {
            any = false;
            Bounds b = default;
            // Collider bounds are world-space boxes, so Encapsulate gives one box around all solid
            // parts.
            foreach (Collider c in go.GetComponentsInChildren<Collider>())
            {
                // Disabled colliders and triggers are skipped, so trigger zones don't widen the
                // footprint.
                if (c == null || !c.enabled || c.isTrigger) continue;
                if (!any) { b = c.bounds; any = true; } else { b.Encapsulate(c.bounds); }
            }
            if (any) return b;
            // Renderers are tried only when there is no usable collider; if neither is found, any
            // stays false and the default box is left to the caller to ignore.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled) continue;
                if (!any) { b = r.bounds; any = true; } else { b.Encapsulate(r.bounds); }
            }
            return b;
        }

        [HarmonyPatch(typeof(Fireplace), "UpdateSnowMelt"), HarmonyPrefix]
        private static bool BeforeSnowMelt(Fireplace __instance)
        {
            // A Harmony prefix returning true lets the game's method run; false skips it.
            if (FiresMelt.Value) return true;
            // Counted on every skipped call, although the log line below appears at most once a
            // minute after its first five.
            s_meltSkipped++;
            Logs.Info("melt-off", "Fires: " + Utils.GetPrefabName(__instance.gameObject) + " at " + Snow.Pos(__instance.transform.position)
                + " doesn't melt the snow around it (Fires melt snow is off).", every: 60f);
            return false;
        }

        // ---- the snow-clearing terrain ops (made once, registered with the game's ObjectDB) ---

        private static readonly GameObject[] s_ops = new GameObject[SnowMath.ClearSizes.Length];

        /// <summary>Make one paint-cleared terrain op per clearing size. Runs once the vanilla prefabs exist.</summary>
        private static void MakeClearOps()
        {
            // Unsubscribing first means a second vanilla-prefab event doesn't build a second set.
            PrefabManager.OnVanillaPrefabsAvailable -= MakeClearOps;
            try
            {
                GameObject holder = new GameObject("sylero_sd_prefab_holder");
                // An inactive parent keeps every child op inactive, so these templates don't act
                // on the terrain themselves; DontDestroyOnLoad keeps them across scene loads.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                for (int i = 0; i < SnowMath.ClearSizes.Length; i++)
                {
                    float radius = SnowMath.ClearSizes[i];
                    GameObject go = new GameObject(ClearOpPrefix + Mathf.RoundToInt(radius * 10f));
                    go.transform.SetParent(holder.transform, false);
                    TerrainOp op = go.AddComponent<TerrainOp>();
                    // Only the cleared paint is used: no levelling, raising or smoothing. The
                    // paint reaches one metre past the clear radius, which gives the slope back
                    // up.
                    op.m_settings = new TerrainOp.Settings
                    {
                        m_level = false,
                        m_raise = false,
                        m_smooth = false,
                        m_paintCleared = true,
                        m_paintHeightCheck = false,
                        m_paintType = TerrainModifier.PaintType.Cultivate,
                        m_paintRadius = radius + 1f,
                        m_paintStrength = SnowMath.ClearStrength(radius),
                        m_paintExp = 0.5f,
                        m_paintCurve = null,
                        m_rotation = false,
                        m_sides = false,
                        m_addMedianMax = 0f,
                        m_centerMultiplicationFactor = 0f,
                        m_pointMultiplicationFactor = 0f,
                        m_halfOffset = false
                    };
                    // An empty effect list and nothing to spawn, so placing the op shows and
                    // spawns nothing else.
                    op.m_onPlacedEffect = new EffectList();
                    op.m_spawnOnPlaced = null;
                    PrefabManager.Instance.AddPrefab(go);
                    // Filled in order; if an exception stops the loop, later entries stay null and
                    // EnsureClearOps keeps returning false.
                    s_ops[i] = go;
                }
                Logs.Always("Fires: " + s_ops.Length + " snow-clearing terrain ops made ("
                    + Snow.M(SnowMath.ClearSizes[0]) + " to " + Snow.M(SnowMath.ClearSizes[SnowMath.ClearSizes.Length - 1])
                    + " round).");
            }
            catch (Exception e) { Logs.Warn("fire-make", "Fires: making the snow-clearing terrain ops failed, so new fires don't clear snow: " + e.Message); }
        }

        // Adds each op the game's ObjectDB doesn't know yet to its terrain op list and its hash table.
        // Returns false while the ObjectDB or the ops don't exist.
        private static bool EnsureClearOps()
        {
            ObjectDB db = ObjectDB.instance;
            // s_ops[0] being null means the ops were never made.
            if (db == null || s_ops[0] == null) return false;
            int added = 0;
            foreach (GameObject go in s_ops)
            {
                if (go == null) return false;
                // Ops already known by name are skipped, so repeated calls add nothing twice.
                if (db.TryGetTerrainOp(go.name, out _)) continue;
                TerrainOp op = go.GetComponent<TerrainOp>();
                if (!db.m_terrainOps.Contains(op)) db.m_terrainOps.Add(op);
                // Both the list and the hash table are filled, keyed by the game's own prefab hash
                // for the op.
                db.m_terrainOpsByHash[db.GetPrefabHash(go)] = op;
                added++;
            }
            // Logged once per session, however many later calls add ops.
            if (added > 0) Logs.Once("fire-registered", "Fires: " + added + " snow-clearing terrain ops added to the game's list (the zone owner needs them to apply a clearing).");
            return true;
        }

        // ---- watch -----------------------------------------------------------------------------

        internal static IEnumerable<string> Status()
        {
            // The first line shows the settings, the second the counters and whether the ops were
            // made.
            yield return "build in deep snow " + Snow.OnOff(BuildInDeepSnow.Value)
                + ", new fires clear snow " + (ClearUnderFires.Value ? "(+" + Snow.M(ClearMargin.Value) + ")" : "off")
                + ", fires melt snow " + Snow.OnOff(FiresMelt.Value);
            yield return "Houses: " + s_placedInSnow + " pieces placed in deep snow, " + s_firesCleared + " fires cleared, "
                + s_meltSkipped + " fire melts skipped this session; clearing ops " + (s_ops[0] != null ? "ready" : "not made") + ".";
        }
    }
}
