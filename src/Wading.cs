using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using UnityEngine;

namespace SnowDay
{
    // Wading in deep snow in the Deep North. The game's own slowdown is scaled by Wading slowdown %,
    // left off on building pieces (No wading on building pieces), topped up by an extra slowdown that
    // grows with the depth, applied to ridden mounts like to players, and creatures the game gives no
    // trail get one of the game's own walking trail ops that fits their size, within a trail budget.
    // Every change is made only for the game's own update and put back by a finalizer.
    internal static class Wading
    {
        // Terrain op paint strengths the game uses for its own walking trails, smallest to largest
        // footprint: snow_walk (player), then snow_walk_medium/big/huge
        private static readonly string[] WalkOps =
            { "snow_walk", "snow_walk_medium", "snow_walk_big", "snow_walk_huge" };
        // the floor's piece and piece_nonsolid layer ids, read once: layer -2 marks "not read yet"
        private static int s_pieceLayer = -2;
        private static int s_pieceNonSolidLayer = -2;
        internal static ConfigEntry<float> SlowdownPercent;
        internal static ConfigEntry<bool> NoWadingOnPieces;
        internal static ConfigEntry<float> ExtraSlowdown;
        internal static ConfigEntry<bool> MountsSlow;
        internal static ConfigEntry<bool> CreatureTrails;
        // the current update's slowed walker, restored by the finalizer on every exit
        private static Character s_walker;
        // a landing on a piece after a fall from height, restored by the finalizer on every exit
        private static Character s_lander;
        private static float s_walkerMax;
        private static float s_landerMax;
        private static float s_walkerDist;
        private static GameObject s_walkerObj;
        private static long s_floorFrames;
        private static long s_landings;
        // the game's last trail spot per character
        private static AccessTools.FieldRef<Character, Vector3> s_lastWalkPos;
        // whether the game has m_lastDeepSnowWalkPos; without it creature trails, the extra slowdown
        // and the mounts' slowdown stay off
        private static bool s_newParts;
        // the game's own trail ops per snow_walk size and their radii (null: none found)
        private static GameObject[] s_ops;
        private static float[] s_opRadii;
        // what the op arrays were resolved from (null: not yet), so a new ObjectDB resolves them
        // again
        private static ObjectDB s_opsFrom;
        // the current game instance, so the census and the walkers start over on every load
        private static ZNet s_world;
        // whether this load's census of the game's creatures has been logged
        private static bool s_census;
        // the once a minute summary's counters and highwaters
        private static int s_minSteps;
        private static int s_minAdded;
        private static int s_minHeld;
        private static int s_minMountFrames;
        private static float s_minYou;
        private static float s_minYouExtra;
        private static float s_minCreature;
        private static float s_minMount;
        // when the next once a minute summary is due (real time)
        private static float s_nextSummary;
        // this session's totals
        private static long s_totalSteps;
        private static long s_totalAdded;
        private static long s_totalHeld;

        // one walker's record: the op its kind is given, how big it is and when it last left a step
        private sealed class Walker
        {
            internal GameObject Op;            // the game's op given to it (null: none fits)
            internal string OpName;            // that op's name for the log
            internal float OpRadius;           // that op's radius
            internal float Spacing;            // distance between its steps
            internal float Size;               // its reach across from its middle
            internal string Kind;              // its prefab's name
            internal bool Own;                 // the game gives it its own op
            internal bool Waiting;             // a step turned away by the budget since the last one
            internal float Last = -1e9f;       // when its last step was made
        }
        // the last floor log time per character
        private static readonly Dictionary<int, float> s_lastLog = new Dictionary<int, float>();
        // the walker record per character, cleared on a load or past 512 entries
        private static readonly Dictionary<int, Walker> s_walkers = new Dictionary<int, Walker>();
        // the creatures' trail step budget
        private static readonly TrailBudget s_budget = new TrailBudget();
        // the player's own slowdown, read from the Player prefab (-1: not read yet)
        private static float s_playerMax = -1f;
        // kinds already told about, at most 64 a session
        private static readonly HashSet<string> s_told = new HashSet<string>();
        // trail steps per kind in the last minute (at most 32 kinds), reset every summary
        private static readonly Dictionary<string, int> s_minKinds = new Dictionary<string, int>();

        internal static void Bind(ConfigFile cfg)
        {
            SlowdownPercent = cfg.Bind("1 - Deep snow", "Wading slowdown %", 100f,
                SnowDayPlugin.Host("How much deep snow slows you (and creatures) down off paths, as a share of the game's own slowdown, which grows with the depth: 100 = as the game does, 50 = half as much, 0 = deep snow never slows anyone. Deeper snow slows more, so with Snow height 2 m the game's slowdown is strong. See also Extra slowdown in deep snow %.",
                    new AcceptableValueRange<float>(0f, 150f)));
            NoWadingOnPieces = cfg.Bind("1 - Deep snow", "No wading on building pieces", true,
                SnowDayPlugin.Host("Standing on a floor or any other building piece never slows you, however deep the snow under it, and walking or landing on one leaves no trail in the snow below. Off: as in the game, which measures the snow from the ground under the floor, so a floor laid on deep snow makes you wade.", null));
            ExtraSlowdown = cfg.Bind("1 - Deep snow", "Extra slowdown in deep snow %", 25f,
                SnowDayPlugin.Host("Deeper snow slows players and creatures a little more, on top of the game's own slowdown (Wading slowdown %): nothing up to 0.3 m deep, then growing with the depth to this much at Snow height. With 25 and 2 m: about 5 to 10 % more in the game's own 1.1 to 1.4 m of snow, 15 % at 1.6 m and 25 % at 2 m, so the snow slows you more as it builds up. Never on building pieces or solid snow (with No wading on building pieces). 0: only the game's own slowdown, as before.",
                    new AcceptableValueRange<float>(0f, 75f)));
            MountsSlow = cfg.Bind("1 - Deep snow", "Ridden mounts slow in deep snow", true,
                SnowDayPlugin.Host("A creature you ride is slowed by deep snow like a player on foot: the game's own slowdown for players (at Wading slowdown %) and the extra above, also for kinds the game never slows. Off: as before, a mount is slowed only if the game slows its kind, and without the extra.", null));
            CreatureTrails = cfg.Bind("1 - Deep snow", "Creatures leave trails", true,
                SnowDayPlugin.Host("Creatures walking in deep snow (ridden ones too) leave trails as players do, pushed aside into banks like players' (Push snow aside, Push aside from: Creatures). Kinds the game gives no trail get the game's own walking trail that fits their size; flying creatures and tiny ones (under about 0.2 m) leave none. To keep it light: at most 10 trail steps a second from all the creatures a game runs and one every quarter second each, and the terrain under creatures' trails is saved together, at most once per Bank save interval, so other players don't rebuild it for every step. Off: as in the game (only kinds the game gives a trail, saved every step).", null));
            ExtraSlowdown.SettingChanged += delegate
            {
                Logs.Always("Wading: extra slowdown in deep snow now " + Snow.F(ExtraSlowdown.Value, "0") + " % at Snow height.");
            };
            MountsSlow.SettingChanged += delegate
            {
                Logs.Always("Wading: ridden mounts slow in deep snow " + Snow.OnOff(MountsSlow.Value) + ".");
            };
            CreatureTrails.SettingChanged += delegate
            {
                Logs.Always("Creature trails: " + Snow.OnOff(CreatureTrails.Value) + ".");
            };
        }

        // reads the game's last trail spot field (its lack turns the new parts off) and patches
        internal static void Apply(Harmony h)
        {
            try
            {
                s_lastWalkPos = AccessTools.FieldRefAccess<Character, Vector3>("m_lastDeepSnowWalkPos");
                s_newParts = true;
            }
            catch (Exception e)
            {
                s_newParts = false;
                Logs.Warn("wading-fields", "Wading: the game's m_lastDeepSnowWalkPos wasn't found (" + e.Message +
                    "), so creature trails and the extra slowdown stay off; wading works as before.", 1e9f);
            }
            h.PatchAll(typeof(Wading));
        }

        // whether this update walks over building pieces (the game's floors and everything else built)
        // rather than over the ground; the plain solid floor's collider is on the piece layer, the
        // non solid one on piece_nonsolid (the game's own settings).
        private static bool OnPiece(Collider ground)
        {
            if (ground == null) return false;
            // -2 marks "not read yet"; Unity's NameToLayer returns -1 without the layer defined, so
            // don't keep asking
            if (s_pieceLayer == -2)
            {
                s_pieceLayer = LayerMask.NameToLayer("piece");
                s_pieceNonSolidLayer = LayerMask.NameToLayer("piece_nonsolid");
            }
            int layer = ground.gameObject.layer;
            return layer == s_pieceLayer || layer == s_pieceNonSolidLayer;
        }

        // before the game's walking update in the Deep North: sets the slowdown the game should use
        // and the trail op it should place (or none, while the trail budget holds a step back); the
        // finalizer puts the character's own values back.
        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        [HarmonyPrefix]
        private static void BeforeWalking(Character __instance,
            Heightmap.Biome ___m_lastBiome, Collider ___m_lastGroundCollider,
            float ___m_lastGroundTouch, Heightmap ___m_lastHeightmap, Vector3 ___m_lastGroundHeight)
        {
            s_walker = null;
            if (___m_lastBiome != Heightmap.Biome.DeepNorth || __instance == null) return;
            Character character = __instance;
            float max = character.m_deepSnowSlowMax;
            bool isPlayer = character.IsPlayer();
            bool extra = s_newParts && ExtraSlowdown.Value > 0f;
            bool mountsMax = s_newParts && MountsSlow.Value;
            // a flying creature gets neither the extra slowdown, a mount's slowdown nor a trail
            bool flyer = !isPlayer && character.m_flying;
            bool trailer = s_newParts && CreatureTrails.Value && !isPlayer && !flyer;
            if (flyer) extra = mountsMax = false;
            if (max == 0f && !extra && !mountsMax && !trailer) return;

            bool mounted = !isPlayer && character.HaveRider();
            bool mountStep = mounted & mountsMax;

            // standing on a building piece: m_lastGroundTouch is the time since the last ground touch
            bool piece = ___m_lastGroundTouch < 0.3f && OnPiece(___m_lastGroundCollider);
            bool wadeAllowed = !piece || !NoWadingOnPieces.Value; // slowdown and trails allowed here

            // a ridden mount the game doesn't slow gets the player's own slowdown
            float baseMax = max;
            if (mountStep && baseMax <= 0f) baseMax = PlayerMax();
            float factor = SnowMath.WadingFactor(piece, NoWadingOnPieces.Value, SlowdownPercent.Value);
            float slow = Mathf.Min(baseMax * factor, Mathf.Max(baseMax, WalkMath.Cap));
            float useMax = slow;

            // the snow's top above the ground under the character, from the heightmap's cultivation
            // mask; deep snow only where it's above the game's slowdown start height
            Vector3 pos = character.transform.position;
            float start = character.m_deepSnowSlowStartHeight;
            float patchTop = -1f;
            bool extraHere = extra && !(piece && NoWadingOnPieces.Value) && (!mounted || mountsMax);
            if (___m_lastHeightmap != null && (extra || trailer)) patchTop =
                ___m_lastHeightmap.GetCultivationMask(pos) * character.m_deepSnowSlowMaxHeight;

            bool deepSnow = patchTop > start;
            float totalSlow = -1f;
            if (extraHere && deepSnow)
            {
                float under = ___m_lastGroundHeight.y + patchTop - pos.y;
                float ramp = WalkMath.Ramp(under, start, character.m_deepSnowSlowMaxHeight);
                float extraSlow = WalkMath.Extra(under, start,
                    (SnowDepth.Height != null ? SnowDepth.Height.Value : 2f), ExtraSlowdown.Value / 100f);
                if (ramp > WalkMath.Tiny && extraSlow > 0f)
                {
                    // the game's max that gives the total slowdown at this depth
                    useMax = WalkMath.SlowMaxFor(ramp, slow, extraSlow);
                    totalSlow = Math.Min(1f, ramp * useMax);
                    if ((object)character == (object)Player.m_localPlayer)
                    { s_minYou = Math.Max(s_minYou, totalSlow); s_minYouExtra = Math.Max(s_minYouExtra, extraSlow); }
                    else if (mountStep) s_minMount = Math.Max(s_minMount, totalSlow);
                    else s_minCreature = Math.Max(s_minCreature, totalSlow);
                }
            }
            if (mountStep)
            {
                s_minMountFrames++;
                // a mount slowed without the extra: its slowdown for the summary
                if (totalSlow < 0f & deepSnow) s_minMount = Math.Max(s_minMount,
                    Math.Min(1f, Math.Max(0f, WalkMath.Ramp(___m_lastGroundHeight.y + patchTop - pos.y,
                        start, character.m_deepSnowSlowMaxHeight)) * useMax));
            }

            // the trail: the game's own op, or the one given to a kind without one; a step the
            // budget turns away is held back by leaving the game no op for this update
            GameObject op = character.m_deepSnowWalkObj;
            GameObject useOp = null;
            float spacing = 0f;
            bool holdTrail = false;
            if (!trailer && op != null && max == 0f && useMax != 0f) holdTrail = true;
            else if (trailer && wadeAllowed && deepSnow)
            {
                Walker w = WalkerOf(character);
                if (op == null && w.Op != null) { useOp = w.Op; spacing = w.Spacing; }
                if ((op ?? useOp) != null)
                {
                    // the game places a trail only where it slows, so a hair of slowdown
                    if (useMax == 0f)
                        useMax = WalkMath.Tiny;
                    float dist = op != null ? character.m_deepSnowWalkObjDist : spacing;
                    if (Vector3.Distance(s_lastWalkPos(character), pos) > dist &&
                        character.IsOnHeightmap())
                    {
                        float now = Time.time;
                        if (!s_budget.CreatureReady(now, w.Last) || !s_budget.Take(now))
                        {
                            holdTrail = true;
                            if (!w.Waiting) { w.Waiting = true; s_minHeld++; s_totalHeld++; }
                        }
                        else
                        {
                            w.Waiting = false; w.Last = now;
                            s_minSteps++; s_totalSteps++;
                            if (useOp != null) { s_minAdded++; s_totalAdded++; }
                            if (s_minKinds.Count < 32 || s_minKinds.ContainsKey(w.Kind))
                                s_minKinds[w.Kind] = (s_minKinds.TryGetValue(w.Kind, out int n) ? n : 0) + 1;
                            if (s_told.Count < 64 && s_told.Add(w.Kind)) TellKind(w, pos);
                        }
                    }
                }
            }

            // nothing changed: leave the game's update as it is
            if (useMax == max && !holdTrail && useOp == null)
            {
                if (piece && factor == 0f && max != 0f)
                { s_floorFrames++; LogFloor(character, ___m_lastGroundCollider); }
                return;
            }

            s_walker = character;
            s_walkerMax = max;
            s_walkerObj = op;
            s_walkerDist = character.m_deepSnowWalkObjDist;
            character.m_deepSnowSlowMax = useMax;
            if (holdTrail) character.m_deepSnowWalkObj = null;
            else if (useOp != null) { character.m_deepSnowWalkObj = useOp; character.m_deepSnowWalkObjDist = spacing; }
            if (piece && factor == 0f && max != 0f)
            { s_floorFrames++; LogFloor(character, ___m_lastGroundCollider); }
        }

        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        [HarmonyFinalizer]
        private static void AfterWalking(Character __instance)
        {
            if ((object)s_walker != (object)__instance) return;
            __instance.m_deepSnowSlowMax = s_walkerMax;
            __instance.m_deepSnowWalkObj = s_walkerObj;
            __instance.m_deepSnowWalkObjDist = s_walkerDist;
            s_walker = null;
        }

        // a landing on a building piece after a fall of more than 0.8 m: no slowdown (and so no
        // trail) for the game's ground contact update
        [HarmonyPatch(typeof(Character), "UpdateGroundContact")]
        [HarmonyPrefix]
        private static void BeforeGroundContact(Character __instance, bool ___m_groundContact,
            Collider ___m_lowestContactCollider, Heightmap.Biome ___m_lastBiome, float ___m_maxAirAltitude)
        {
            s_lander = null;
            if (!___m_groundContact || ___m_lastBiome != Heightmap.Biome.DeepNorth || !NoWadingOnPieces.Value) return;
            if (___m_maxAirAltitude - __instance.transform.position.y <= 0.8f) return;
            float max = __instance.m_deepSnowSlowMax;
            if (max == 0f || !OnPiece(___m_lowestContactCollider)) return;
            s_lander = __instance;
            s_landerMax = max;
            __instance.m_deepSnowSlowMax = 0f;
        }

        [HarmonyPatch(typeof(Character), "UpdateGroundContact")]
        [HarmonyFinalizer]
        private static void AfterGroundContact(Character __instance)
        {
            if ((object)s_lander != (object)__instance) return;
            __instance.m_deepSnowSlowMax = s_landerMax;
            s_lander = null;
            s_landings++;
        }

        // a character's walker record, made on first use with the op fitting its size
        private static Walker WalkerOf(Character c)
        {
            int id = c.GetInstanceID();
            if (s_walkers.TryGetValue(id, out Walker w)) return w;
            if (s_walkers.Count > 512) s_walkers.Clear();
            w = new Walker { Kind = Utils.GetPrefabName(c.gameObject), Own = c.m_deepSnowWalkObj != null,
                Size = SizeOf(c.gameObject) };
            EnsureOps();
            int idx = s_opRadii != null ? WalkMath.TrailFor(w.Size, s_opRadii) : -1;
            if (idx >= 0)
            {
                w.Op = s_ops[idx]; w.OpName = WalkOps[idx];
                w.OpRadius = s_opRadii[idx]; w.Spacing = WalkMath.TrailSpacing(w.OpRadius);
            }
            s_walkers[id] = w;
            return w;
        }

        // a kind's reach across from its middle: its capsule's radius times its horizontal scale
        // (0 without a capsule)
        private static float SizeOf(GameObject go)
        {
            CapsuleCollider capsule = go != null ? go.GetComponent<CapsuleCollider>() : null;
            if (capsule == null) return 0f;
            Vector3 scale = go.transform.lossyScale;
            return capsule.radius * Math.Max(Math.Abs(scale.x), Math.Abs(scale.z));
        }

        // finds the game's own walking trail ops and their radii, again for a new ObjectDB
        private static void EnsureOps()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || (object)db == s_opsFrom && s_ops != null) return;
            s_opsFrom = db;
            s_ops = null; s_opRadii = null;
            if (db.m_terrainOps == null) return;
            var ops = new GameObject[WalkOps.Length];
            var radii = new float[WalkOps.Length];
            int found = 0;
            for (int i = 0; i < WalkOps.Length; i++)
            {
                var op = db.m_terrainOps.FirstOrDefault(o =>
                    o != null && o.gameObject.name == WalkOps[i]);
                if (op == null || op.m_settings == null) continue;
                ops[i] = op.gameObject;
                // cleared snow carves a disc of the paint radius around the op's center
                radii[i] = op.m_settings.m_paintCleared ? op.m_settings.m_paintRadius : op.m_settings.GetRadius();
                found++;
            }
            if (found == 0) return;
            s_ops = ops; s_opRadii = radii;
        }

        // the player's own slowdown, read once from the Player prefab
        private static float PlayerMax()
        {
            if (s_playerMax >= 0f) return s_playerMax;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            Player player = prefab != null ? prefab.GetComponent<Player>() : null;
            if (player == null) return 0f;
            return s_playerMax = player.m_deepSnowSlowMax;
        }

        // tells about a kind's first trail step, at most once per kind (the caller checks)
        private static void TellKind(Walker w, Vector3 pos)
        {
            if (w.Own)
            {
                Logs.Info("trail-kind", "Creature trails: " + w.Kind +
                    " walks in deep snow at " + Snow.Pos(pos) + " and leaves the game's own trail for its kind (held to one step every " +
                    Snow.F(s_budget.Each, "0.##") + " s and 10 a second from all creatures here).", 30f);
                return;
            }
            Logs.Info("trail-kind", "Creature trails: " + w.Kind + " (" + Snow.M(w.Size) +
                " across from its middle) walks in deep snow at " + Snow.Pos(pos) + ": the game gives its kind no trail, so SnowDay gives it the game's " +
                w.OpName + " (" + Snow.M(w.OpRadius) + ") every " + Snow.M(w.Spacing) + ".", 30f);
        }

        // per frame: starts over on a new game, logs the census once the game's data is there and
        // the once a minute summary
        internal static void Tick(float dt)
        {
            if ((object)ZNet.instance != (object)s_world)
            {
                s_world = ZNet.instance;
                s_walkers.Clear();
                s_census = false;
                s_playerMax = -1f;
            }
            if (!s_census && ZNetScene.instance != null && ObjectDB.instance != null &&
                ObjectDB.instance.m_terrainOps != null && ObjectDB.instance.m_terrainOps.Count > 0)
            {
                s_census = true;
                try
                {
                    Census();
                }
                catch (Exception e)
                {
                    Logs.Warn("wading-census", "Wading: looking at the game's creatures failed: " + e.Message, 1e9f);
                }
            }
            Summary();
        }

        // logs which character kinds the game slows and gives a trail, and which SnowDay gives one
        private static void Census()
        {
            string Groups(Dictionary<string, List<string>> groups)
            {
                if (groups.Count == 0) return "none";
                return string.Join("; ", groups.Select(kv => kv.Key + ": " + Names(kv.Value)).ToArray());
            }

            EnsureOps();
            var own = new Dictionary<string, List<string>>();
            var slowed = new List<string>();
            var given = new Dictionary<string, List<string>>();
            int kinds = 0;
            int flying = 0;
            int tiny = 0;
            string player = "";
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                Character c = prefab.GetComponent<Character>();
                if (c == null) continue;
                kinds++;
                if (c is Player)
                {
                    player = "the player: slowdown up to " + Snow.F(c.m_deepSnowSlowMax * 100f, "0") + " % (" +
                        Snow.M(c.m_deepSnowSlowStartHeight) + " to " + Snow.M(c.m_deepSnowSlowMaxHeight) + " deep), trail " +
                        (c.m_deepSnowWalkObj != null ? c.m_deepSnowWalkObj.name + " every " + Snow.M(c.m_deepSnowWalkObjDist) : "none");
                    continue;
                }
                if (c.m_deepSnowSlowMax != 0f)
                    slowed.Add(prefab.name + " " + Snow.F(c.m_deepSnowSlowMax * 100f, "0") + " %");
                if (c.m_deepSnowWalkObj != null)
                {
                    string key = c.m_deepSnowWalkObj.name + (c.m_deepSnowSlowMax == 0f ? " (never used: no slowdown)" : "");
                    if (!own.TryGetValue(key, out List<string> ownNames)) own[key] = ownNames = new List<string>();
                    ownNames.Add(prefab.name);
                }
                else if (c.m_flying) flying++;
                else
                {
                    int idx = s_opRadii != null ? WalkMath.TrailFor(SizeOf(prefab), s_opRadii) : -1;
                    if (idx < 0) tiny++;
                    else
                    {
                        if (!given.TryGetValue(WalkOps[idx], out List<string> givenNames))
                            given[WalkOps[idx]] = givenNames = new List<string>();
                        givenNames.Add(prefab.name);
                    }
                }
            }
            Logs.Always("Creatures in deep snow: of " + kinds + " character kinds the game gives " +
                own.Values.Sum(l => l.Count) + " a trail of their own (" + Groups(own) + ") and " +
                slowed.Count + " a slowdown (" + (slowed.Count == 0 ? "none" : Names(slowed)) + "); " + player +
                ". With Creatures leave trails (now " + Snow.OnOff(CreatureTrails.Value) + ") SnowDay gives " +
                given.Values.Sum(l => l.Count) + " more kinds a trail by their size (" + Groups(given) + "); " +
                flying + " flying kinds and " + tiny + " tiny ones get none. Ridden mounts slow like players: " +
                Snow.OnOff(MountsSlow.Value) + "; extra slowdown " + Snow.F(ExtraSlowdown.Value, "0") + " % at Snow height.");
        }

        // the once a minute summary of the counters, reset every minute
        private static void Summary()
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_nextSummary) return;
            s_nextSummary = now + 60f;
            if (s_minSteps + s_minHeld > 0 || s_minYou > 0f || s_minCreature > 0f || s_minMountFrames > 0)
            {
                string kinds = s_minKinds.Count == 0 ? "" : " (" + string.Join(", ",
                    s_minKinds.OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key + " " + kv.Value).ToArray()) + ")";
                Logs.Info("walk-minute", "Walking in deep snow, last minute on this game: creatures made " + s_minSteps +
                    " trail steps" + kinds + ", " + s_minAdded + " of them by kinds SnowDay gave a trail, " + s_minHeld +
                    " held back for later (at most " + Snow.F(s_budget.PerSecond, "0") + " a second, one every " +
                    Snow.F(s_budget.Each, "0.##") + " s each); slowdown at most: you " + Snow.F(s_minYou * 100f, "0") +
                    " % (of it extra " + Snow.F(s_minYouExtra * 100f, "0") + " %), creatures " + Snow.F(s_minCreature * 100f, "0") +
                    " %, ridden mounts " + Snow.F(s_minMount * 100f, "0") + " % (" + s_minMountFrames +
                    " steps ridden in the Deep North).", 50f);
            }
            s_minSteps = s_minAdded = s_minHeld = s_minMountFrames = 0;
            s_minYou = s_minYouExtra = s_minCreature = s_minMount = 0f;
            s_minKinds.Clear();
        }

        // logs a character kept from wading on a building piece, at most once a minute each
        private static void LogFloor(Character c, Collider ground)
        {
            if (!Logs.Due("wading", 10f)) return;
            int id = c.GetInstanceID();
            float now = Time.realtimeSinceStartup;
            if (s_lastLog.TryGetValue(id, out float last) && now - last < 60f) return;
            if (s_lastLog.Count > 64) s_lastLog.Clear();
            s_lastLog[id] = now;
            Vector3 pos = c.transform.position;
            Piece piece = ground != null ? ground.GetComponentInParent<Piece>() : null;
            Logs.Info("wading", "Wading: " + (c.IsPlayer() ? "player " : "") + c.m_name + " on " +
                (piece != null ? Utils.GetPrefabName(piece.gameObject) : "a building piece") + " over " +
                Snow.M(Snow.DepthAt(pos)) + " of snow at " + Snow.Pos(pos) + ": no slowdown, no trail.", 10f);
        }

        // the status lines for the settings and this session's totals
        internal static IEnumerable<string> Status()
        {
            yield return "wading slowdown " + Snow.F(SlowdownPercent.Value, "0") + " %" +
                (NoWadingOnPieces.Value ? ", none on building pieces" : ", also on building pieces (as the game)") +
                ", extra " + Snow.F(ExtraSlowdown.Value, "0") + " % at Snow height, ridden mounts " +
                (MountsSlow.Value ? "slowed like players" : "as the game") + ", creature trails " + Snow.OnOff(CreatureTrails.Value);
            yield return "Wading: " + s_floorFrames + " frames walking on building pieces over deep snow and " + s_landings +
                " landings on them after a fall without a trail this session; creatures made " + s_totalSteps +
                " trail steps (" + s_totalAdded + " by kinds SnowDay gave a trail), " + s_totalHeld + " held back.";
        }

        // up to 12 names, then how many more
        internal static string Names(List<string> list)
        {
            return string.Join(", ", list.Take(12).ToArray()) +
                (list.Count > 12 ? " and " + (list.Count - 12) + " more" : "");
        }
    }
}
