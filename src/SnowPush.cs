/*
 * Snow-taking terrain ops are tagged by what made them, and the snow each tagged op removes is
 * piled into banks around the spot. Prefixes around walking, landing, melee swings and
 * MakeShovelOp set a shared context that BeforeOpAwake reads to rename the new op to its tagged
 * copy. Around TerrainComp.DoOperation, BeforeOperation recognises the copy (by its settings, or
 * by the hash just read from a package) and snapshots the green paint channel. AfterOperation
 * measures what was taken and spreads it over two rings, recording the touched area in a Pending
 * entry that Tick later saves. The prefix, postfix and finalizer of one DoOperation call hand
 * state to each other through static fields, so they assume one operation at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace SnowDay
{
    // Deep snow that something takes away in the Deep North is pushed into a
    // bank around the spot instead of vanishing. The game's snow-taking terrain
    // ops get tagged copies, one per source, so DoOperation knows what made
    // them. The bank is written into the terrain's paint mask, and the piece of
    // terrain is saved after SaveInterval unless the game's own save carries it
    // first. With Creature trails on, a creature's trail step holds back the
    // terrain's save the same way.
    internal static class SnowPush
    {
        /// <summary>
        /// Master switch read on every op. While it is false, creature ops are still tagged and
        /// held back whenever Creature trails is on.
        /// </summary>
        internal static ConfigEntry<bool> On;             // 1 - Deep snow
        internal static ConfigEntry<float> BankWidth;     // bank width
        /// <summary>
        /// A comma list of source words; ParseFrom turns it into the s_from bit set.
        /// </summary>
        internal static ConfigEntry<string> From;         // what pushes snow aside
        /// <summary>
        /// Tick raises anything below 1 s to 1 s before using it as the save delay.
        /// </summary>
        internal static ConfigEntry<float> SaveInterval;  // seconds before SnowDay saves banked terrain itself

        /// <summary>
        /// One tagged copy of one of the game's snow-taking ops, made for one push source.
        /// </summary>
        private class Clone
        {
            internal PushFrom Source;
            /// <summary>
            /// Prefab name of the game's op this copy was cloned from.
            /// </summary>
            internal string Base;
            /// <summary>
            /// The name PushMath.CloneName builds from source and base; BeforeOpAwake gives it to
            /// op instances.
            /// </summary>
            internal string Name;
            internal GameObject Go;
            internal TerrainOp Op;
            /// <summary>
            /// ObjectDB's prefab hash for the copy's GameObject; key in the game's op table and in
            /// s_byHash.
            /// </summary>
            internal int Hash;
        }

        /// <summary>
        /// Bit set of the sources that push snow aside; Bind replaces this default through
        /// ParseFrom.
        /// </summary>
        private static PushFrom s_from = PushFrom.Walking | PushFrom.Landing | PushFrom.Attacks | PushFrom.Creatures | PushFrom.Other;

        /// <summary>
        /// The same copies three ways: by name for BeforeOpAwake, by their own settings object and
        /// by prefab hash for BeforeOperation.
        /// </summary>
        private static readonly Dictionary<string, Clone> s_clones = new Dictionary<string, Clone>();
        private static readonly Dictionary<TerrainOp.Settings, Clone> s_bySettings = new Dictionary<TerrainOp.Settings, Clone>();
        private static readonly Dictionary<int, Clone> s_byHash = new Dictionary<int, Clone>();
        /// <summary>
        /// Case-insensitive set of drop-prefab names counted as collecting shovels, rebuilt only
        /// when the item text changes.
        /// </summary>
        private static HashSet<string> s_shovels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Seconds an area map stays valid before AreaFor rebuilds it.
        /// </summary>
        private const float AreaTtl = 10f;
        /// <summary>
        /// Seconds between Tick's passes over the pending saves.
        /// </summary>
        private const float PendingCheck = 0.5f;

        /// <summary>
        /// Inactive parent of every copy; while it is null the copies have not been made.
        /// </summary>
        private static GameObject s_holder;
        /// <summary>
        /// object.MemberwiseClone, looked up once in Apply, gives each copy a shallow copy of its
        /// base's settings.
        /// </summary>
        private static System.Reflection.MethodInfo s_memberwiseClone;
        /// <summary>
        /// The ObjectDB the copies were last added to; a different instance means they must be
        /// added again.
        /// </summary>
        private static ObjectDB s_registeredIn;
        /// <summary>
        /// The settings object and copy from the last deserialized package that named a tagged
        /// copy; BeforeOperation takes and clears them.
        /// </summary>
        private static TerrainOp.Settings s_rpcSettings;
        private static Clone s_rpcClone;
        /// <summary>
        /// Per-minute counts of copies matched through a package and of ones that could not be
        /// matched.
        /// </summary>
        private static int s_minByName, s_minUnmatched;
        private static long s_totalByName;

        // What is making the op being created right now (read back in the op's
        // Awake), and the tagged op the last deserialized settings package named.
        private struct Ctx { internal PushContext What; internal bool Player; internal bool Collects; }
        /// <summary>
        /// Each prefix saves this in its __state and its finalizer restores it, so a nested call
        /// hands the outer context back.
        /// </summary>
        private static Ctx s_ctx;
        /// <summary>
        /// The Collect snow item text s_shovels was last built from.
        /// </summary>
        private static string s_itemsText;

        // The paint mask's green channel before a tagged op's DoOperation, over
        // the op's paint radius.
        private static TerrainComp s_snapTc;
        /// <summary>
        /// The copy that made the snapshotted op, plus sample count and centre vertex of the
        /// snapshot.
        /// </summary>
        private static Clone s_snapClone;
        private static int s_snapN, s_snapCx, s_snapCy;
        /// <summary>
        /// Inclusive vertex bounds of the snapshot, clamped to the terrain.
        /// </summary>
        private static int s_snapX0, s_snapX1, s_snapY0, s_snapY1;
        /// <summary>
        /// Before values row by row; s_after and s_counted grow with it and use the same order.
        /// </summary>
        private static float[] s_snapG = new float[0], s_after = new float[0];
        private static bool[] s_counted = new bool[0];

        // Scratch for the two bank rings (the bank, and one bank width further out).
        private static float[] s_g1 = new float[0], s_w1 = new float[0], s_a1 = new float[0];
        /// <summary>
        /// Second ring's green, weight, added amount and vertex index; arrays only ever grow.
        /// </summary>
        private static float[] s_g2 = new float[0], s_w2 = new float[0], s_a2 = new float[0];
        private static int[] s_i1 = new int[0], s_i2 = new int[0];
        /// <summary>
        /// Skipped spots per reason number for the current op, sized for numbers up to 11.
        /// </summary>
        private static readonly int[] s_reasons = new int[12];
        // Reason numbers past the ones shared with the refill rules.
        private const int ReasonEdge = 10, ReasonFull = 11;

        // Per piece of terrain: where banks may not go, whether it had too many
        // building parts to check, and when that was worked out.
        private class AreaCache { internal byte[] Area; internal bool Busy; internal float Built = -1e9f; }
        /// <summary>
        /// Keyed by terrain; entries are dropped by Prune and cleared on a world change.
        /// </summary>
        private static readonly Dictionary<TerrainComp, AreaCache> s_areas = new Dictionary<TerrainComp, AreaCache>();

        // Pieces of terrain with unsaved banks or held-back creature steps: since
        // when, at which revision, whether banks were made, and the area to save.
        private class Pending
        {
            /// <summary>
            /// Time.time when the entry was made; BankDue counts the save delay from here.
            /// </summary>
            internal float First;
            /// <summary>
            /// SnowTerrain.Revision when the entry was made; a different revision later means the
            /// game saved since.
            /// </summary>
            internal uint Revision;
            /// <summary>
            /// True once a bank was written; an entry without banks only holds creature steps.
            /// </summary>
            internal bool Banks;
            /// <summary>
            /// Bounds start inverted so the first point sets both minimum and maximum.
            /// </summary>
            internal float MinX = float.MaxValue, MaxX = float.MinValue, MinZ = float.MaxValue, MaxZ = float.MinValue;
        }
        private static readonly Dictionary<TerrainComp, Pending> s_pending = new Dictionary<TerrainComp, Pending>();
        /// <summary>
        /// Countdown in seconds to Tick's next pass over the pending saves.
        /// </summary>
        private static float s_pendingIn;

        /// <summary>
        /// Scratch list of keys to remove after a loop, since a dictionary can't change while it is
        /// enumerated.
        /// </summary>
        private static readonly List<TerrainComp> s_done = new List<TerrainComp>();

        // Minute summary.
        private static readonly float[] s_minPushed = new float[5];
        /// <summary>
        /// Per-source count of ops renamed this minute, indexed like PushMath.Sources.
        /// </summary>
        private static readonly float[] s_minTaggedOps = new float[5];
        private static readonly int[] s_minReasons = new int[12];
        private static int s_minOps, s_minSaved, s_minCarried, s_minDropped, s_minCollectSwings;
        private static float s_minSpilled, s_minLost;
        /// <summary>
        /// Time.realtimeSinceStartup of the next minute summary.
        /// </summary>
        private static float s_nextSummary;
        private static long s_totalOps, s_totalSaved;
        private static float s_totalPushed, s_totalLost;

        // A creature's trail step whose terrain save is held back (set in
        // BeforeOperation, used by BeforeSave and AfterOperationAlways).
        private static TerrainComp s_deferTc;
        /// <summary>
        /// Set only when BeforeSave actually stopped a save of s_deferTc during the current op.
        /// </summary>
        private static bool s_deferSkipped;
        /// <summary>
        /// The held-back op's position and radius, used to widen the pending save area.
        /// </summary>
        private static Vector3 s_deferPos;
        private static float s_deferRadius;
        /// <summary>
        /// Per-minute held-back steps, and pending saves that found nothing new.
        /// </summary>
        private static int s_minDeferred, s_minDeferredSame;
        private static long s_totalDeferred;

        // Bank summary since it was last taken.
        private static int s_bmOps, s_bmSpots, s_bmRoof, s_bmVillage, s_bmBuilding;
        /// <summary>
        /// Snow in cubic metres; banked includes what spilled into the outer ring.
        /// </summary>
        private static float s_bmBanked, s_bmLost;

        // The world the terrain cache belongs to.
        private static ZNet s_world;

        // Creature trail steps hold back the terrain's save while Creature trails is on.
        private static bool CreaturesTogether => Wading.CreatureTrails != null && Wading.CreatureTrails.Value;

        /// <summary>
        /// Binds the four settings; Describe and the patches read them.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            On = cfg.Bind("1 - Deep snow", "Push snow aside", true,
                SnowDayPlugin.Host("When something takes deep snow away in the Deep North (footsteps and trails, " +
                "landing after a fall, weapon swings, creatures, falling trees), the snow that was there is pushed into " +
                "a bank just outside the spot instead of vanishing, so trails get snow walls beside them. Fires still melt " +
                "snow away, and the Snow Shovel's collecting swing still puts the snow in your inventory (Collect snow " +
                "under 4 - Shovel; with that off, its swings push snow aside too; its plow and shove push it ahead and aside). Banks never go on paths, under or next to buildings, under roofs, near " +
                "fires or on the ground the game's villages and ruins clear themselves (the same places as under 8 - " +
                "Refill). Off: the snow just disappears, as in the game."));

            // The bank width is limited to 0.5 to 5 m; AfterOperation also floors it at 0.5.
            BankWidth = cfg.Bind("1 - Deep snow", "Bank width", 1.5f,
                SnowDayPlugin.Host("How wide the bank of pushed-aside snow is, in metres, around the spot the snow was taken from. " +
                "Wider: lower, smoother banks. Snow that doesn't fit (the game shows at most 2.1 m, and a spot gains at most about 50 cm at " +
                "a time) goes one bank width further out; what doesn't fit there either is lost.",
                new AcceptableValueRange<float>(0.5f, 5f)));

            From = cfg.Bind("1 - Deep snow", "Push aside from", "Walking, Landing, Attacks, Creatures, Other",
                SnowDayPlugin.Host("What pushes snow aside, separated by commas: Walking (players' footsteps), Landing (a player " +
                "landing after a fall), Attacks (players' weapon swings and the Snow Shovel's plow and shove; its collecting " +
                "swing only while Collect snow is off), Creatures (anything creatures do), Other (falling trees and anything else " +
                "that lowers deep snow, except fires melting it). Anything left out takes the snow away as in the game. All or None also work."));

            SaveInterval = cfg.Bind("1 - Deep snow", "Bank save interval", 5f,
                SnowDayPlugin.Host("Banks show at once on the game that looks after that piece of terrain; the others see them " +
                "with its next save. While someone keeps walking there that is the next footstep (the game saves every one); " +
                "otherwise SnowDay saves the piece of terrain this many seconds after the first new bank. Each save makes every " +
                "player near it rebuild that piece of terrain, so SnowDay saves a piece at most once per this many seconds.",
                new AcceptableValueRange<float>(1f, 60f)));

            // Parses once at start, then again on every change of the text.
            ParseFrom();
            From.SettingChanged += (s, e) => { ParseFrom(); Logs.Always("Push aside: now " + Describe() + "."); };
            On.SettingChanged += (s, e) => Logs.Always("Push aside: now " + Describe() + ".");
        }

        /// <summary>
        /// Unknown words are collected and warned about; s_from still gets every known word.
        /// </summary>
        private static void ParseFrom()
        {
            var bad = new List<string>();
            s_from = PushMath.Parse(From.Value, bad);
            if (bad.Count > 0)
                Logs.Warn("push-words", "Push aside: 'Push aside from' has words SnowDay doesn't know, left out: " + string.Join(", ", bad.ToArray()) + ". Known: Walking, Landing, Attacks, Creatures, Other, All, None.", 1f);
        }

        /// <summary>
        /// Order matters: SnowTerrain is set up and MemberwiseClone found (throwing if absent)
        /// before any patch is live.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            SnowTerrain.Init();
            s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?? throw new MissingMethodException("object.MemberwiseClone");
            h.PatchAll(typeof(SnowPush));
            // EnsureClones is also retried from Tick and Registered, since ObjectDB can be rebuilt
            // later.
            ItemManager.OnItemsRegistered += () => EnsureClones();   // make the prefabs as soon as the items are registered
        }

        /// <summary>
        /// One-line text of the current push settings for logs and status.
        /// </summary>
        internal static string Describe()
        {
            if (!On.Value) return "off (taken snow disappears, as in the game)";
            // Lists the sources whose bit is set in s_from, in PushMath.Sources order.
            string[] on = PushMath.Sources.Where(s => (s_from & s) != 0).Select(s => s.ToString()).ToArray();
            return "on, bank " + Snow.M(BankWidth.Value) + " wide, from "
                + (on.Length == 0 ? "nothing" : string.Join(", ", on))
                + ", saved with the next change or after " + Snow.F(SaveInterval.Value, "0.#") + " s";
        }

        // ---- the tagged op prefabs -------------------------------------------------

        private static bool EnsureClones()
        {
            // Makes the copies once, then makes sure the current ObjectDB lists them; false while
            // ObjectDB or its op tables are missing or no base op exists.
            ObjectDB od = ObjectDB.instance;
            if (od == null || od.m_terrainOps == null || od.m_terrainOpsByHash == null) return false;
            if (s_holder == null)
            {
                // Ordinal name order makes the copies be created in the same order each time.
                var bases = od.m_terrainOps.Where(o => o != null && PushMath.PushBase(o.gameObject.name))
                    .OrderBy(o => o.gameObject.name, StringComparer.Ordinal).ToArray();
                if (bases.Length == 0) return false;

                s_holder = new GameObject("sylero_sd_push_holder");
                // The holder is inactive before any copy is added, so the copies' components stay
                // dormant.
                s_holder.SetActive(false);               // so OnEnable/Awake never run here
                UnityEngine.Object.DontDestroyOnLoad(s_holder);

                // Each base op gets one copy per entry of PushMath.Sources.
                foreach (TerrainOp baseOp in bases)
                    foreach (PushFrom src in PushMath.Sources)
                    {
                        string name = PushMath.CloneName(src, baseOp.gameObject.name);
                        var go = new GameObject(name);
                        go.transform.SetParent(s_holder.transform, false);
                        var taggedOp = go.AddComponent<TerrainOp>();
                        // A shallow copy gives each tagged op its own settings object, the key
                        // s_bySettings finds it by.
                        taggedOp.m_settings = (TerrainOp.Settings)s_memberwiseClone.Invoke(baseOp.m_settings, null);
                        // No placed effect and no spawned object, so placing a copy only changes
                        // terrain.
                        taggedOp.m_onPlacedEffect = new EffectList();
                        taggedOp.m_spawnOnPlaced = null;

                        // The hash comes from ObjectDB for the new GameObject and keys the game's
                        // op table and s_byHash.
                        var c = new Clone { Source = src, Base = baseOp.gameObject.name, Name = name, Go = go, Op = taggedOp, Hash = od.GetPrefabHash(go) };
                        s_clones[name] = c;
                        s_bySettings[taggedOp.m_settings] = c;
                        s_byHash[c.Hash] = c;
                    }

                Logs.Always("Push aside: " + s_clones.Count + " tagged copies made of the game's " + bases.Length
                    + " snow ops that take snow away (" + string.Join(", ", bases.Select(b => b.gameObject.name).ToArray()) + ").");
            }

            // (lost again when RegisterItems re-registers the prefabs)
            if (ReferenceEquals(s_registeredIn, od) && od.m_terrainOpsByHash.ContainsKey(s_clones.Values.First().Hash))
                return true;
            // Each copy is added to the op list and hash table only where missing, so repeated
            // calls never duplicate; added counts only new hash entries.
            int added = 0;
            foreach (Clone c in s_clones.Values)
            {
                if (!od.m_terrainOps.Contains(c.Op)) od.m_terrainOps.Add(c.Op);
                if (!od.m_terrainOpsByHash.ContainsKey(c.Hash)) { od.m_terrainOpsByHash[c.Hash] = c.Op; added++; }
            }
            // Remembered so Tick and the early return skip this loop until ObjectDB is replaced.
            s_registeredIn = od;
            if (added > 0) Logs.Info("push-registered", "Push aside: " + added + " tagged snow ops added to the game's terrain op list.", 10f);
            return true;
        }

        // ---- influence: what is making the op -----------------------------------------

        [HarmonyPatch(typeof(Character), "UpdateWalking"), HarmonyPrefix]
        private static void BeforeWalking(Character __instance, out Ctx __state)
        {
            // The outer context goes to the finalizer, which runs even if UpdateWalking throws.
            __state = s_ctx;
            s_ctx = new Ctx { What = PushContext.Walk, Player = __instance != null && __instance.IsPlayer() };
        }
        /// <summary>
        /// Restores the context saved by BeforeWalking.
        /// </summary>
        [HarmonyPatch(typeof(Character), "UpdateWalking"), HarmonyFinalizer]
        private static void AfterWalking(Ctx __state) => s_ctx = __state;

        /// <summary>
        /// Ground contact is where landing after a fall takes snow.
        /// </summary>
        [HarmonyPatch(typeof(Character), "UpdateGroundContact"), HarmonyPrefix]
        private static void BeforeGroundContact(Character __instance, out Ctx __state)
        {
            __state = s_ctx;
            s_ctx = new Ctx { What = PushContext.Land, Player = __instance != null && __instance.IsPlayer() };
        }
        /// <summary>
        /// Restores the context saved by BeforeGroundContact.
        /// </summary>
        [HarmonyPatch(typeof(Character), "UpdateGroundContact"), HarmonyFinalizer]
        private static void AfterGroundContact(Ctx __state) => s_ctx = __state;

        /// <summary>
        /// Melee swings are attacks; Collects is checked only for players, so creature swings never
        /// collect.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack"), HarmonyPrefix]
        private static void BeforeMelee(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, out Ctx __state)
        {
            __state = s_ctx;
            bool player = ___m_character != null && ___m_character.IsPlayer();
            // Collects marks the swing as a shovel collect stroke that the game handles itself.
            s_ctx = new Ctx { What = PushContext.Attack, Player = player, Collects = player && ShovelCollects(___m_character, ___m_weapon) };
        }
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack"), HarmonyFinalizer]
        private static void AfterMelee(Ctx __state) => s_ctx = __state;

        // The local player's swing with one of the items named under Collect snow
        // while collecting is on.
        private static bool ShovelCollects(Humanoid who, ItemDrop.ItemData weapon)
        {
            // False for any character but the local player and while Collect snow is off or
            // unbound.
            if (who != Player.m_localPlayer || ShovelCollect.Collect == null || !ShovelCollect.Collect.Value) return false;
            // Without an Items setting, the default list is just "Shovel".
            string items = ShovelCollect.Items != null ? ShovelCollect.Items.Value : "Shovel";
            // Rebuilds the name set only when the text differs, so a swing normally costs one
            // string compare.
            if (!string.Equals(items, s_itemsText, StringComparison.Ordinal))
            {
                s_itemsText = items;
                s_shovels = SnowMath.NameList(items);
            }
            GameObject pref = weapon?.m_dropPrefab;
            // Matched by the weapon's drop prefab name; no weapon or no prefab means no collect.
            return pref != null && s_shovels.Contains(pref.name);
        }

        // The plow's push and the shove's: instantiates the op as a player's
        // attack that doesn't collect.
        internal static GameObject MakeShovelOp(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            // Instantiate runs the op's Awake, so BeforeOpAwake sees this attack context; finally
            // restores the caller's context.
            var saved = s_ctx;
            s_ctx = new Ctx { What = PushContext.Attack, Player = true, Collects = false };
            try { return UnityEngine.Object.Instantiate(prefab, pos, rot); }
            finally { s_ctx = saved; }
        }

        // ---- recognising a tagged op instance --------------------------------------

        // Settings read from a package whose prefab hash is one of the tagged
        // copies: remember the pair for DoOperation.
        [HarmonyPatch(typeof(TerrainOp.Settings), "Deserialize"), HarmonyPrefix]
        private static void BeforeDeserialize(ZPackage pkg, out int __state)
        {
            // Clears the previous pair first, so a package without a tagged hash never inherits an
            // older match.
            __state = 0; s_rpcSettings = null; s_rpcClone = null;
            if (pkg == null || s_byHash.Count == 0) return;
            // Peeks at the next int and rewinds, so the game's Deserialize still reads the package
            // from the same spot.
            int pos = pkg.GetPos();
            // Fewer than four bytes left: no int to peek, __state stays 0.
            if (pkg.Size() - pos < 4) return;
            __state = pkg.ReadInt();
            pkg.SetPos(pos);
        }
        /// <summary>
        /// Runs last so it records the settings object other patches leave as the result.
        /// </summary>
        [HarmonyPatch(typeof(TerrainOp.Settings), "Deserialize"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void AfterDeserialize(TerrainOp.Settings __result, int __state)
        {
            // Only a peeked hash that belongs to a tagged copy sets the pair.
            if (__result == null || __state == 0 || !s_byHash.TryGetValue(__state, out Clone c)) return;
            s_rpcSettings = __result; s_rpcClone = c;
        }

        // Every op instance's Awake: a snow-taking op made by a source that
        // pushes snow aside is renamed to its tagged copy.
        [HarmonyPatch(typeof(TerrainOp), "Awake"), HarmonyPrefix, HarmonyPriority(Priority.Last)]
        private static void BeforeOpAwake(TerrainOp __instance)
        {
            // Returns before anything else while the settings are not bound yet.
            if (On == null || __instance == null) return;
            bool together = CreaturesTogether;
            // With pushing off and Creature trails off nothing is renamed, so ops behave as in the
            // game.
            if (!On.Value && !together) return;          // off with nothing held back: operations as the game has them
            string baseName = Utils.GetPrefabName(__instance.gameObject);
            // Only the base ops that copies were made of are candidates.
            if (!PushMath.PushBase(baseName)) return;
            // The source comes from the context set by whatever is instantiating this op.
            PushFrom src = PushMath.SourceOf(s_ctx.What, s_ctx.Player, s_ctx.Collects);
            // Tree ops are reported to TreeWells for any source, tagged or not.
            if (baseName == "snow_tree") TreeWells.TellTreeOp(__instance.transform.position, src.ToString());
            if (src == PushFrom.None) { s_minCollectSwings++; return; }    // a collect stroke: the game's own rule, untouched
            // Returns when this source is not pushing, unless it is a creature op that Creature
            // trails needs tagged to hold back its save.
            if (PushMath.Decide(On.Value, baseName, src, s_from) == PushFrom.None
                && !(together && src == PushFrom.Creatures)) return;
            // Without a registered copy the op keeps its own name and the game's plain rule.
            if (!s_clones.TryGetValue(PushMath.CloneName(src, baseName), out Clone c) || !Registered(c))
            {
                // Tagged copies or their registration missing on this side: leave the game's own rules intact.
                Logs.Info("push-untagged", "Push aside: " + baseName + " (" + src + ") has no tagged copy here yet, so the game takes that snow away as usual.", 60f);
                return;
            }
            // From here on the instance carries the tagged copy's name.
            __instance.gameObject.name = c.Name;
            // Counted per source for the minute summary.
            s_minTaggedOps[Index(src)]++;
        }

        // The op prefabs land in ObjectDB at RegisterItems, which can come after our Awake; register once the prefab is actually there.
        private static bool Registered(Clone c)
        {
            // True when the copy's hash is already in ObjectDB's op table; otherwise EnsureClones
            // tries to add it first.
            ObjectDB od = ObjectDB.instance;
            if (od == null) return false;
            if (od.m_terrainOpsByHash.ContainsKey(c.Hash)) return true;
            return EnsureClones() && od.m_terrainOpsByHash.ContainsKey(c.Hash);
        }

        private static int Index(PushFrom s)
        {
            // Linear search over the source list; anything not found lands in the last slot.
            for (int i = 0; i < PushMath.Sources.Length; i++)
                if (PushMath.Sources[i] == s) return i;
            return PushMath.Sources.Length - 1;   // unreachable: only None is skipped
        }

        // ---- the ring: banks around the spot ---------------------------------------

        // Before TerrainComp.DoOperation: find the tagged op (by its settings, or
        // by the package just read), hold back a creature step's save, and note
        // the green channel over the op's paint radius.
        [HarmonyPatch(typeof(TerrainComp), "DoOperation")]
        [HarmonyPrefix]
        private static void BeforeOperation(TerrainComp __instance, Vector3 pos, TerrainOp.Settings modifier)
        {
            // Clears state from any earlier op so the postfix and BeforeSave never act on a stale
            // terrain.
            s_snapTc = null; s_deferTc = null;
            // The package pair is taken and cleared, so it can match at most one DoOperation.
            TerrainOp.Settings rpcSettings = s_rpcSettings;
            Clone rpcClone = s_rpcClone;
            s_rpcSettings = null; s_rpcClone = null;
            if (On == null || __instance == null || modifier == null) return;
            bool together = CreaturesTogether;
            if (!On.Value && !together) return;
            // A copy is first looked up by the settings object handed to DoOperation.
            if (!s_bySettings.TryGetValue(modifier, out Clone c))
            {
                // Not the tagged copy's own settings: only the settings just read
                // from a package naming a tagged copy count.
                if (rpcClone == null) return;
                // Only the exact settings object the last package produced counts; anything else
                // is logged and left to the game.
                if (!ReferenceEquals(modifier, rpcSettings))
                {
                    s_minUnmatched++;
                    Logs.Warn("push-unmatched", "Push aside: the tagged op " + rpcClone.Name + " reached this game with settings SnowDay can't match (another mod replaced them after reading), so its snow is taken away as in the game.", 60f);
                    return;
                }
                c = rpcClone;
                s_minByName++; s_totalByName++;
                Logs.Once("push-byname", "Push aside: another mod (Hearth Below does this) hands the game a copy of each " +
                    "terrain op's settings, so SnowDay knows its tagged ops by their name instead (first: " + c.Name + ").");
            }
            // Creature steps on initialized terrain this game owns are held back whether or not
            // creatures push snow.
            if (c.Source == PushFrom.Creatures && together && SnowTerrain.Initialized(__instance) && SnowTerrain.Owned(__instance))
            {
                // A creature's trail step on terrain this game looks after: its
                // save is held back (BeforeSave, AfterOperationAlways) until Tick
                // saves it.
                s_deferTc = __instance; s_deferPos = pos; s_deferRadius = modifier.GetRadius();
            }

            // From here on only pushing continues: pushing on and this copy's source in s_from.
            if (!On.Value || (s_from & c.Source) == 0) return;
            // Only ops that clear paint take snow, and the terrain's data must be ready.
            if (!modifier.m_paintCleared || !SnowTerrain.Initialized(__instance)) return;

            Heightmap hm = SnowTerrain.Hmap(__instance);
            int w = SnowTerrain.Width(__instance);
            Color[] mask = SnowTerrain.Mask(__instance);
            bool[] mod = SnowTerrain.Modified(__instance);
            // The mask holds one value per vertex, (w+1) by (w+1); a mismatch leaves the op
            // untouched.
            if (hm == null || w <= 0 || mask == null || mod == null || mask.Length != (w + 1) * (w + 1)) return;

            Vector3 local = pos;
            // Half-offset ops are moved half a metre back on x and z before the vertex lookup.
            if (modifier.m_halfOffset) { local.x -= 0.5f; local.z -= 0.5f; }
            if (!WorldGenerator.IsDeepnorth(local.x, local.z)) return;

            hm.WorldToVertexMask(local, out int cx, out int cy);
            // Paint radius in vertices, rounded up: 2.5 m at a scale of 1 gives 3.
            int r = Mathf.CeilToInt(modifier.m_paintRadius / hm.m_scale);
            // Clamped to the terrain: centre 2, r 3, w 64 gives x from 0 to 5.
            s_snapX0 = Math.Max(0, cx - r); s_snapX1 = Math.Min(w, cx + r);
            s_snapY0 = Math.Max(0, cy - r); s_snapY1 = Math.Min(w, cy + r);
            if (s_snapX0 > s_snapX1 || s_snapY0 > s_snapY1) return;
            // Vertex count of the inclusive rectangle, e.g. 6 by 7 gives 42.
            int n = (s_snapX1 - s_snapX0 + 1) * (s_snapY1 - s_snapY0 + 1);
            // The three snapshot arrays grow together and never shrink.
            if (s_snapG.Length < n) { s_snapG = new float[n]; s_after = new float[n]; s_counted = new bool[n]; }

            int k = 0;
            int stride = w + 1;
            for (int y = s_snapY0; y <= s_snapY1; y++)
                for (int x = s_snapX0; x <= s_snapX1; x++, k++)
                    s_snapG[k] = Value(hm, mask, mod, y * stride + x, x, y);
            s_snapN = n; s_snapCx = cx; s_snapCy = cy;
            s_snapTc = __instance; s_snapClone = c;
        }

        // The green value at a spot: the terrain's mask where modified, else the heightmap's own.
        private static float Value(Heightmap hm, Color[] mask, bool[] mod, int i, int x, int y) => mod[i] ? mask[i].g : hm.GetPaintMask(x, y).g;

        // Holds back the terrain's save while a creature's trail step is made on it.
        [HarmonyPatch(typeof(TerrainComp), "Save")]
        [HarmonyPrefix]
        private static bool BeforeSave(TerrainComp __instance)
        {
            // Every other terrain saves as usual.
            if (s_deferTc == null || !ReferenceEquals(s_deferTc, __instance)) return true;
            // Vetoes the save and records that it happened, which AfterOperationAlways needs
            // before adding the step to a pending save.
            s_deferSkipped = true;
            return false;
        }

        // Cleanup, and the held-back step's area on the terrain's pending save.
        [HarmonyPatch(typeof(TerrainComp), "DoOperation")]
        [HarmonyFinalizer]
        private static void AfterOperationAlways(TerrainComp __instance)
        {
            // The finalizer runs even if DoOperation throws, so the hold-back state is always
            // cleared here.
            TerrainComp tc = s_deferTc;
            bool skipped = s_deferSkipped;
            s_deferTc = null; s_deferSkipped = false;
            // Nothing to add unless a save of this very terrain was stopped during the op.
            if (tc == null || !skipped || !ReferenceEquals(tc, __instance)) return;
            Pending st = PendingFor(tc);
            // A point op has radius 0, so the area is at least 1 m each way.
            float radius = Math.Max(1f, s_deferRadius);      // a point op has no radius
            // Widens the pending save area to cover the step.
            st.MinX = Math.Min(st.MinX, s_deferPos.x - radius); st.MaxX = Math.Max(st.MaxX, s_deferPos.x + radius);
            st.MinZ = Math.Min(st.MinZ, s_deferPos.z - radius); st.MaxZ = Math.Max(st.MaxZ, s_deferPos.z + radius);
            s_minDeferred++; s_totalDeferred++;
            if (Logs.Due("push-creature-save", 60f))
                Logs.Info("push-creature-save", "Creature trails: a creature's step at " + Snow.Pos(s_deferPos)
                    + " changed the terrain at " + Snow.Pos(tc.transform.position)
                    + "; it shows here at once and goes to the others with that terrain's next save, at most "
                    + Snow.F(SaveInterval.Value, "0.#") + " s from now (the game would save it at once, and every save "
                    + "makes each player near it rebuild that terrain).", 60f);
        }

        [HarmonyPatch(typeof(TerrainComp), "DoOperation")]
        [HarmonyPostfix]
        private static void AfterOperation(TerrainComp __instance, Vector3 rot, TerrainOp.Settings modifier)
        {
            // Runs only when BeforeOperation snapshotted this terrain; any other case clears the
            // snapshot.
            if (s_snapTc == null || !ReferenceEquals(s_snapTc, __instance)) { s_snapTc = null; return; }
            TerrainComp tc = s_snapTc; Clone c = s_snapClone;
            s_snapTc = null;

            Heightmap hm = SnowTerrain.Hmap(tc);
            int w = SnowTerrain.Width(tc), stride = w + 1;
            Color[] mask = SnowTerrain.Mask(tc);
            bool[] mod = SnowTerrain.Modified(tc);
            if (hm == null || mask == null || mod == null) return;

            // The change: what the op just took from the spot, over its paint radius.
            int k = 0;
            for (int y = s_snapY0; y <= s_snapY1; y++)
                for (int x = s_snapX0; x <= s_snapX1; x++, k++)
                {
                    int i = y * stride + x;
                    // A spot still unmodified can't have changed, so its before value stands.
                    s_after[k] = mod[i] ? mask[i].g : s_snapG[k];
                    // The last row and column are excluded from the count; the same flags go into
                    // PushMath.Removed.
                    s_counted[k] = x < w && y < w;    // the last row and column don't count here
                }
            // PushMath.Removed turns before and after green into the snow taken, using only
            // flagged spots.
            float delta = PushMath.Removed(s_snapG, s_after, s_counted, s_snapN);
            // Below 0.0001 the op took no snow and nothing is banked.
            if (delta <= 0.0001f) return;             // the op took no snow

            Vector3 opWorld = hm.transform.position;
            // Paint radius and bank width in metres; the width is floored at 0.5 m.
            float scale = hm.m_scale, radius = modifier.m_paintRadius, width = Math.Max(0.5f, BankWidth.Value);
            float innerCells = radius / scale, widthCells = width / scale;
            // Shovel shaping needs ShovelPlow's approval for this copy and a direction with some
            // length on x and z.
            bool shovel = ShovelPlow.ShapesBank(c.Source, c.Base) && rot.x * rot.x + rot.z * rot.z > 0.0001f;
            // Rotated weights apply to sided, rotating ops with a direction, never to shovel
            // shaping.
            bool rotate = !shovel && modifier.m_sides && modifier.m_rotation && rot.x * rot.x + rot.z * rot.z > 0.0001f;

            // Spots where banks may not go; busy marks a terrain too crowded to check.
            byte[] area = AreaFor(tc, hm, w, out bool busy);
            // The terrain's base paint, so the keep-paths rule only counts paint added on top of it.
            Color[] baseMask = SnowTerrain.BuildData(hm)?.m_baseMask;
            // A base mask of another size is ignored, so paint counts from zero.
            if (baseMask != null && baseMask.Length != mask.Length) baseMask = null;
            // Keep paths defaults to on when the refill setting is unbound.
            bool keepPaths = SnowRefill.KeepPaths == null || SnowRefill.KeepPaths.Value;
            // Scan half-size: inner 2 and width 1.5 cells give ceil(5)+1 = 6, a 13 by 13 square.
            int max = Mathf.CeilToInt(innerCells + 2f * widthCells) + 1;
            // Scratch arrays hold the whole square, (2·max+1)², so neither ring can overflow them.
            int per = (2 * max + 1) * (2 * max + 1);
            if (s_g1.Length < per)
            {
                s_g1 = new float[per]; s_w1 = new float[per]; s_a1 = new float[per]; s_i1 = new int[per];
                s_g2 = new float[per]; s_w2 = new float[per]; s_a2 = new float[per]; s_i2 = new int[per];
            }
            // Reasons are counted fresh for each op.
            Array.Clear(s_reasons, 0, s_reasons.Length);
            int n1 = 0, n2 = 0;
            // The scan square is clamped to the terrain's vertices.
            for (int y = Math.Max(0, s_snapCy - max); y <= Math.Min(w, s_snapCy + max); y++)
                for (int x = Math.Max(0, s_snapCx - max); x <= Math.Min(w, s_snapCx + max); x++)
                {
                    float dx = x - s_snapCx, dy = y - s_snapCy;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Keeps the ring outside the paint radius and within two bank widths.
                    if (dist <= innerCells || dist > innerCells + 2f * widthCells) continue;   // where the op already changed things, or outside the bank
                    // The first bank width is the bank; the second takes the spill.
                    bool band1 = dist <= innerCells + widthCells;
                    int i = y * stride + x;
                    float g = Value(hm, mask, mod, i, x, y);
                    float weight = 0f;
                    int reason = BankRule(area, busy, baseMask, mask, mod, hm, i, x, y, w, g, keepPaths);
                    // Spots that may take snow get a weight; blocked spots keep weight 0 but stay
                    // listed.
                    if (reason < 0) weight = shovel ? PushMath.ShovelWeight(dx, dy, rot.x, rot.z) : PushMath.Weight(dx, dy, rot.x, rot.z, rotate);
                    else if (band1) s_reasons[reason]++;
                    if (band1) { s_g1[n1] = g; s_w1[n1] = weight; s_a1[n1] = 0f; s_i1[n1] = i; n1++; }
                    else { s_g2[n2] = g; s_w2[n2] = weight; s_a2[n2] = 0f; s_i2[n2] = i; n2++; }
                }
            // Share the taken snow out over the bank, spilling what doesn't fit into the ring further out.
            PushMath.Distribute(delta, s_g1, s_w1, s_a1, n1, s_g2, s_w2, s_a2, n2, PushMath.MaxGain, PushMath.Cap, out float banked, out float spilled, out float lost, !rotate);

            Pending banks = null;
            int touched = 0; float peak = 0f;
            // One pass over both rings; indexes from n1 on belong to the second ring.
            for (int j = 0; j < n1 + n2; j++)
            {
                bool band1 = j < n1;
                float d = band1 ? s_a1[j] : s_a2[j - n1];
                // Spots that gained next to nothing are left unwritten.
                if (d <= 1e-6f) continue;
                int i = band1 ? s_i1[j] : s_i2[j - n1];
                // Recovers vertex coordinates from the mask index.
                int x = i % (w + 1), y = i / (w + 1);
                if (!mod[i])
                {
                    // A spot is copied from the heightmap before its first write, so the unchanged
                    // channels keep their value.
                    mask[i] = hm.GetPaintMask(x, y);      // first write: start from the heightmap's own paint
                    mod[i] = true;
                }
                // Green is clamped at 1.
                mask[i].g = Mathf.Min(1f, mask[i].g + d);
                touched++; peak = Math.Max(peak, d);
                // A pending entry is only made once a spot actually gains snow.
                if (banks == null) banks = PendingFor(tc);
                banks.Banks = true;
                // Each written vertex widens the area Tick will save.
                float wx = RefillMath.PointWorld(x, opWorld.x, scale, w), wz = RefillMath.PointWorld(y, opWorld.z, scale, w);
                banks.MinX = Math.Min(banks.MinX, wx); banks.MaxX = Math.Max(banks.MaxX, wx);
                banks.MinZ = Math.Min(banks.MinZ, wz); banks.MaxZ = Math.Max(banks.MaxZ, wz);
            }
            Vector3 centre = new Vector3(RefillMath.PointWorld(s_snapCx, opWorld.x, scale, w), opWorld.y, RefillMath.PointWorld(s_snapCy, opWorld.z, scale, w));
            // Covers the paint radius, both bank widths and a metre more.
            SnowRefill.MarkChanged(tc, centre, radius + 2f * width + 1f);

            int src = Index(c.Source);
            // Mask amounts are turned into cubic metres with the terrain scale.
            float removedM3 = PushMath.CubicMetres(delta, scale), spilledM3 = PushMath.CubicMetres(spilled, scale), lostM3 = PushMath.CubicMetres(lost, scale);
            s_minPushed[src] += removedM3; s_minSpilled += spilledM3; s_minLost += lostM3;
            s_minOps++;
            for (int i = 0; i < s_reasons.Length; i++) s_minReasons[i] += s_reasons[i];
            s_totalOps++; s_totalPushed += removedM3; s_totalLost += lostM3;
            // The bank summary counts spilled snow as banked.
            s_bmOps++; s_bmSpots += touched; s_bmBanked += PushMath.CubicMetres(banked + spilled, scale); s_bmLost += lostM3;
            s_bmRoof += s_reasons[(int)RefillSkip.Roof]; s_bmVillage += s_reasons[(int)RefillSkip.Location]; s_bmBuilding += s_reasons[(int)RefillSkip.Building];
            // Shovel pushes are also reported to ShovelPlow.
            if (shovel) ShovelPlow.OwnerPushed(removedM3, PushMath.CubicMetres(banked, scale), spilledM3, lostM3, touched);
            // Logged at most once per Logs.Every per key, with shovel pushes kept apart.
            if (Logs.Due(shovel ? "push-shovel" : "push", Logs.Every))
                Logs.Info(shovel ? "push-shovel" : "push", "Push aside: " + (shovel ? "shovel (plow or shove"
                    : c.Source.ToString().ToLowerInvariant() + " (" + c.Base) + ", " + Snow.M(radius) + ") at "
                    + Snow.Pos(centre) + " took " + Snow.F(removedM3, "0.00") + " m³ of snow; " + Snow.F(PushMath.CubicMetres(banked, scale), "0.00")
                    + " m³ went into a bank on " + touched + " spots " + Snow.M(radius) + "–" + Snow.M(radius + width) + " out"
                    + (shovel ? " (ahead and to the sides)" : rotate ? " (to the sides)" : "") + ", up to +" + Snow.F(peak * 200f, "0") + " cm, "
                    + Snow.F(spilledM3, "0.00") + " m³ spilled further out, " + Snow.F(lostM3, "0.00") + " m³ lost"
                    + ReasonText(s_reasons) + (busy ? "; this piece of terrain has too many building parts to check, so no banks here" : "")
                    + "; the others see it with this terrain's next save (at most " + Snow.F(SaveInterval.Value, "0.#") + " s).", Logs.Every);
        }

        // Why a spot can't take a bank (a reason number), or -1 where it can.
        private static int BankRule(byte[] area, bool busy, Color[] baseMask, Color[] mask, bool[] mod, Heightmap hm, int i, int x, int y, int w, float g, bool keepPaths)
        {
            // Edge vertices are refused first.
            if (x == 0 || y == 0 || x == w || y == w) return ReasonEdge;      // no neighbours past the edge
            // A busy terrain refuses every spot as building.
            if (busy) return (int)RefillSkip.Building;
            // A nonzero area byte is the reason number itself.
            if (area[i] != 0) return area[i];
            Vector3 o = hm.transform.position;
            // Snow only banks at points inside the Deep North.
            if (!WorldGenerator.IsDeepnorth(RefillMath.PointWorld(x, o.x, hm.m_scale, w), RefillMath.PointWorld(y, o.z, hm.m_scale, w))) return (int)RefillSkip.NoSnowHere;
            if (keepPaths)
            {
                // With keep paths on, paint added on top of the base mask in red or blue beyond
                // RefillMath.PaintLimit marks a path.
                Color c = mod[i] ? mask[i] : hm.GetPaintMask(x, y);
                float br = baseMask != null ? baseMask[i].r : 0f, bb = baseMask != null ? baseMask[i].b : 0f;
                if (c.r - br > RefillMath.PaintLimit || c.b - bb > RefillMath.PaintLimit) return (int)RefillSkip.Path;
            }
            // A spot already at full green takes nothing.
            if (g >= 1f - 1e-4f) return ReasonFull;
            return -1;
        }

        // The area map for one piece of terrain, rebuilt after AreaTtl seconds.
        private static byte[] AreaFor(TerrainComp tc, Heightmap hm, int w, out bool busy)
        {
            // One byte per vertex of the terrain.
            int cells = (w + 1) * (w + 1);
            if (!s_areas.TryGetValue(tc, out AreaCache ca)) s_areas[tc] = ca = new AreaCache();
            float now = Time.time;
            // Rebuilt when missing, sized differently or older than AreaTtl seconds.
            if (ca.Area == null || ca.Area.Length != cells || now - ca.Built > AreaTtl)
            {
                // An existing array of the right size is cleared and reused.
                if (ca.Area == null || ca.Area.Length != cells) ca.Area = new byte[cells];
                else Array.Clear(ca.Area, 0, cells);
                Vector3 o = hm.transform.position;
                // Both margins default to 2 m while the refill settings are unbound.
                float buildingMargin = SnowRefill.BuildingMargin != null ? SnowRefill.BuildingMargin.Value : 2f;
                float fireMargin = SnowRefill.FireMargin != null ? SnowRefill.FireMargin.Value : 2f;
                // Marks blocked spots around the terrain's centre to half its width plus a metre;
                // false means too many building parts, so the terrain is busy.
                ca.Busy = !SnowTerrain.MarkClear(ca.Area, hm, w, o.x, o.z, w * hm.m_scale * .5f + 1f,
                    buildingMargin, fireMargin, null, 0f);
                ca.Built = now;
                // Past 64 cached terrains, old entries are pruned.
                if (s_areas.Count > 64) Prune();
            }
            busy = ca.Busy;
            return ca.Area;
        }

        private static void Prune()
        {
            // Drops destroyed terrains and maps built more than 40 s ago.
            s_done.Clear();
            float now = Time.time;
            foreach (var kv in s_areas)
                if (kv.Key == null || now - kv.Value.Built > 40f) s_done.Add(kv.Key);
            foreach (TerrainComp tc in s_done) s_areas.Remove(tc);
        }

        // ---- saving the terrain -----------------------------------------------------

        internal static bool HasPending(TerrainComp tc) => tc != null && s_pending.ContainsKey(tc);

        /// <summary>
        /// Returns the live entry for this terrain, or starts a new one at the current time and
        /// revision.
        /// </summary>
        private static Pending PendingFor(TerrainComp tc)
        {
            // A new revision since the entry was made means the game saved the
            // terrain meanwhile: start a new entry.
            uint rev = SnowTerrain.Revision(tc);
            // An entry at the current revision is reused, so its first time and area keep growing.
            if (s_pending.TryGetValue(tc, out Pending st))
            {
                if (st.Revision == rev) return st;
                // The game saved in between; the stale entry counts as carried and is replaced.
                s_minCarried++;
            }
            return s_pending[tc] = new Pending { First = Time.time, Revision = rev };
        }

        /// <summary>
        /// Lists the reasons with nonzero counts in a fixed order; empty text when there are none.
        /// </summary>
        private static string ReasonText(int[] reasons)
        {
            var parts = new List<string>();
            void Add(int i, string name) { if (reasons[i] > 0) parts.Add(reasons[i] + " " + name); }
            Add((int)RefillSkip.Path, "path or paved");
            Add((int)RefillSkip.Building, "building");
            Add((int)RefillSkip.Fire, "fire");
            Add((int)RefillSkip.Roof, "under a roof");
            Add((int)RefillSkip.Location, "village or ruin ground");
            Add((int)RefillSkip.NoSnowHere, "outside the Deep North");
            Add(ReasonEdge, "terrain edge");
            Add(ReasonFull, "already full");
            return parts.Count == 0 ? "" : " (bank spots left out: " + string.Join(", ", parts.ToArray()) + ")";
        }

        // ---- per-frame work (called from the plugin's Update) ----------------------

        internal static void Tick(float dt)
        {
            // Summary runs first, so minute counts reset even while pushing is off.
            Summary();       // counts even while off or in the menu
            // A new world makes every cached terrain key meaningless, so both maps are emptied.
            if (!ReferenceEquals(ZNet.instance, s_world))
            {
                s_world = ZNet.instance;
                s_pending.Clear();
                s_areas.Clear();
            }
            if (ZNet.instance == null) return;
            // Makes or re-registers the copies whenever ObjectDB changed.
            if (s_holder == null || !ReferenceEquals(s_registeredIn, ObjectDB.instance)) EnsureClones();   // prefabs not made or not registered in this ObjectDB yet
            // The pending list is checked at most every PendingCheck seconds, and only while it
            // has entries.
            s_pendingIn -= dt;
            if (s_pendingIn > 0f || s_pending.Count == 0) return;
            s_pendingIn = PendingCheck;

            // The save delay is never below 1 s.
            float now = Time.time, interval = Math.Max(1f, SaveInterval.Value);
            s_done.Clear();
            foreach (KeyValuePair<TerrainComp, Pending> kv in s_pending)
            {
                TerrainComp tc = kv.Key; Pending st = kv.Value;
                // Destroyed terrain, or terrain another game now owns, is dropped unsaved.
                if (tc == null || !SnowTerrain.Owned(tc))
                {
                    s_done.Add(tc); s_minDropped++;   // unloaded, or another player looks after it now
                    continue;
                }
                // BankDue weighs the age of the entry and whether the revision moved since it was
                // made.
                switch (PushMath.BankDue(now, st.First, interval, SnowTerrain.Revision(tc) != st.Revision))
                {
                    case BankSave.Carried:
                        s_done.Add(tc); s_minCarried++;        // the game's own save carried it
                        break;
                    case BankSave.Now:
                        s_done.Add(tc);
                        // Saves around the middle of the area the entry collected.
                        Vector3 mid = new Vector3((st.MinX + st.MaxX) * .5f, tc.transform.position.y, (st.MinZ + st.MaxZ) * .5f);
                        // Half the diagonal plus 1.5 m: x 10 to 14 and z 20 to 23 give 2.5 + 1.5 =
                        // 4.
                        float radius = .5f * Mathf.Sqrt((st.MaxX - st.MinX) * (st.MaxX - st.MinX) + (st.MaxZ - st.MinZ) * (st.MaxZ - st.MinZ)) + 1.5f;
                        // The last argument is true for entries that hold only creature steps.
                        if (SnowTerrain.Save(tc, mid, radius, "Push aside", !st.Banks))
                        { s_minSaved++; s_totalSaved++; }
                        else if (!st.Banks) s_minDeferredSame++;    // held-back steps with nothing new to save
                        break;
                }
            }
            foreach (TerrainComp tc in s_done) s_pending.Remove(tc);
        }

        private static void Summary()
        {
            // Real time, so the minute follows the clock, not the game's time scale.
            float now = Time.realtimeSinceStartup;
            if (now < s_nextSummary) return;
            s_nextSummary = now + 60f;
            float pushed = s_minPushed.Sum();
            float tagged = s_minTaggedOps.Sum();
            // Creature trail counts are reported whether or not pushing is on.
            if (s_minDeferred > 0)
                Logs.Info("push-creature-minute", "Creature trails: in the last minute " + s_minDeferred
                    + " creature trail steps changed terrain this game looks after and were saved together (SnowDay saved "
                    + s_minSaved + " pieces of terrain, " + s_minCarried + " went with the game's own saves"
                    + (s_minDeferredSame > 0 ? ", " + s_minDeferredSame + " had nothing new to save (steps in a trail already trodden)" : "")
                    + "; the game would have saved every step).", 50f);
            // The push summary is written only while pushing is on and something happened this
            // minute.
            if (On != null && On.Value && (s_minOps > 0 || tagged > 0f || s_minSaved + s_minCarried + s_minDropped > 0))
            {
                var parts = new List<string>();
                for (int i = 0; i < PushMath.Sources.Length; i++)
                    if (s_minPushed[i] > 0f) parts.Add(PushMath.Sources[i].ToString().ToLowerInvariant() + " " + Snow.F(s_minPushed[i], "0.00"));
                var srcs = new List<string>();
                for (int i = 0; i < PushMath.Sources.Length; i++)
                    if (s_minTaggedOps[i] > 0f) srcs.Add(PushMath.Sources[i].ToString().ToLowerInvariant() + " " + s_minTaggedOps[i]);
                Logs.Info("push-minute", "Push aside: in the last minute " + s_minOps + " ops on terrain this game looks after pushed " + Snow.F(pushed, "0.00") + " m³ of snow aside"
                    + (parts.Count > 0 ? " (" + string.Join(", ", parts.ToArray()) + ")" : "") + "; " + Snow.F(s_minSpilled, "0.00") + " m³ spilled one ring further out, "
                    + Snow.F(s_minLost, "0.00") + " m³ lost (no room)" + ReasonText(s_minReasons) + "; banks: " + s_minSaved + " saved by SnowDay, "
                    + s_minCarried + " went with the game's own saves, " + s_minDropped + " not sent (terrain unloaded or now looked after by another player); this game tagged "
                    + tagged + " ops it made" + (srcs.Count > 0 ? " (" + string.Join(", ", srcs.ToArray()) + ")" : "")
                    + (s_minCollectSwings > 0 ? " and left " + s_minCollectSwings + " Snow Shovel strokes to collecting" : "")
                    + (s_minByName > 0 ? "; " + s_minByName + " tagged ops known by name (another mod copies op settings)" : "")
                    + (s_minUnmatched > 0 ? "; " + s_minUnmatched + " tagged ops could not be matched" : "") + ".", 50f);
            }
            // Every minute counter resets whether or not anything was written.
            Array.Clear(s_minPushed, 0, s_minPushed.Length);
            Array.Clear(s_minTaggedOps, 0, s_minTaggedOps.Length);
            Array.Clear(s_minReasons, 0, s_minReasons.Length);
            s_minOps = s_minSaved = s_minCarried = s_minDropped = s_minCollectSwings = 0;
            s_minDeferredSame = s_minDeferred = s_minUnmatched = s_minByName = 0;
            s_minSpilled = s_minLost = 0f;
        }

        // ---- surfaces ----------------------------------------------------------------

        // The bank summary since it was last taken.
        internal static string TakeBankMinute()
        {
            // Builds the text from the counters, then resets them, so each call covers only the
            // time since the last.
            string line = s_bmOps == 0 ? "none on terrain this game looks after"
                : Snow.F(s_bmBanked, "0.0") + " m³ banked on " + s_bmSpots + " spots from " + s_bmOps + " ops, "
                + Snow.F(s_bmLost, "0.0") + " m³ lost; spots left out: " + s_bmRoof + " under a roof, "
                + s_bmVillage + " village or ruin ground, " + s_bmBuilding + " building";
            s_bmOps = s_bmSpots = s_bmRoof = s_bmVillage = s_bmBuilding = 0;
            s_bmBanked = s_bmLost = 0f;
            return line;
        }

        /// <summary>
        /// Two status lines: a short state and the full session totals.
        /// </summary>
        internal static IEnumerable<string> Status()
        {
            yield return "push snow aside " + (On.Value ? "on (" + Snow.M(BankWidth.Value) + " banks)" : "off");
            yield return "Push aside: " + Describe() + "; " + s_totalOps + " ops pushed " + Snow.F(s_totalPushed, "0.0")
                + " m³ of snow aside this session (" + Snow.F(s_totalLost, "0.0") + " m³ lost for lack of room), " + s_totalSaved
                + " bank saves, " + s_totalByName + " ops known by name; tagged ops "
                + (s_holder != null ? s_clones.Count + " ready" : "not made yet") + "; "
                + s_pending.Count + " pieces of terrain with unsaved banks; " + s_totalDeferred + " creature trail steps saved together.";
        }
    }
}
