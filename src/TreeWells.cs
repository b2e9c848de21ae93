using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace SnowDay
{
    /// Less of the game's snow right around the trunks of the game's choppable trees (`TreeBase`) in the Deep North:
    /// the trees of the zones around the player are read now and then, a well map is made per zone whose trees
    /// changed, and the maps are published for the snow depth to use.
    internal static class TreeWells
    {
        // The timers and sizes: zones read per scan, how long a zone's trees must stay unchanged before it counts
        // as settled, the ring of zones read around the player and the ring whose maps are made.
        private const float ScanEvery = 0.25f;
        private const int ZonesPerScan = 4;
        private const float Settle = 2f;
        private const int Reach = 3;
        private const int GridReach = 2;
        private const float NeverScanned = -1e9f;
        private const float NotYet = -1e8f;
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<float> TrunkPercent;
        private static int s_version;
        private static readonly Dictionary<long, ZoneInfo> s_zones = new Dictionary<long, ZoneInfo>();
        private static ZNet s_world;
        private static float s_scanIn;
        private static int s_next;
        private static int s_zonesWithTrees;
        private static bool s_kindsTold;
        private static readonly List<ZDO> s_objects = new List<ZDO>();
        private static readonly List<TreeSpot> s_spots = new List<TreeSpot>();
        private static readonly Dictionary<int, int> s_kindOf = new Dictionary<int, int>();
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
        private static readonly Dictionary<int, int> s_kindCount = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> s_smallCount = new Dictionary<int, int>();
        private sealed class ZoneInfo
        {
            internal long Key;
            internal int Zx, Zz;
            internal byte[] Grid;
            internal List<Tree> Trees = new List<Tree>();
            internal int Sig = int.MinValue;
            internal float Scanned = NeverScanned;
            internal float Changed = NeverScanned;   // the last time one of its trees changed (a chopped-down or grown one)
            internal bool GridDirty = true;
            internal int WellSpots;       // how many of its own spots got a well (for the log)
        }
        private struct Tree
        {
            internal float X, Z;
            internal float Scale;
            internal int Kind;            // the tree's prefab hash
        }
        internal static TreeSet Current => s_current;
        private static volatile TreeSet s_current = TreeSet.Empty;
        internal static void Bind(ConfigFile cfg)
        {
            On = cfg.Bind("1 - Deep snow", "Tree wells", true, SnowDayPlugin.Host("Less snow around tree trunks, as in real life: within Tree well radius of a trunk the untouched snow is lower, down to Snow at tree trunks at the trunk itself, rising smoothly to the full depth further out, and the build-up doesn't get in there. Only the game's choppable trees count (not bushes or saplings); a tree chopped down or newly grown changes it. Trails and banks near trees follow the snow around them. Off: the snow lies the same right up to trees, as before.", null));
            Radius = cfg.Bind("1 - Deep snow", "Tree well radius",
                2f, SnowDayPlugin.Host("How far from a trunk the snow is lower, in metres; a little more for big trees and less for small ones (the tree's own size, three quarters to one and a half times this), at most 5 m.",
                    new AcceptableValueRange<float>(0.5f, 5f)));
            TrunkPercent = cfg.Bind("1 - Deep snow", "Snow at tree trunks %",
                50f, SnowDayPlugin.Host("How deep the snow is right at a trunk, as a share of the game's own snow there (about 1.1 to 1.4 m): 50 = half of it, 0 = bare ground at the trunk, 100 = the game's own (then only the build-up stays away from trunks).",
                    new AcceptableValueRange<float>(0f, 100f)));
            On.SettingChanged += (s, e) =>
            {
                Publish("Tree wells " + Snow.OnOff(On.Value));
                Logs.Always("Tree wells: " + Describe() + ".");
            };
            Radius.SettingChanged += (s, e) =>
            {
                foreach (var z in s_zones.Values) z.GridDirty = true;
                Logs.Always("Tree wells: radius now " + Snow.M(Radius.Value) + "; the known trees' wells are made again.");
            };
            TrunkPercent.SettingChanged += (s, e) =>
            {
                SnowDepth.Invalidate("Snow at tree trunks " + Snow.F(TrunkPercent.Value, "0") + " %", true);
                Logs.Always("Tree wells: snow at tree trunks now " + Snow.F(TrunkPercent.Value, "0") + " % of the game's own.");
            };
        }
        internal static bool Active => On != null && On.Value && SnowDepth.On != null && SnowDepth.On.Value;
        // The trunk snow's share, 0 at the trunk to 1 = the game's own there (`TrunkPercent`).
        internal static float TrunkShare => TrunkPercent == null ? 0.5f : Mathf.Clamp01(TrunkPercent.Value / 100f);
        internal static string Describe() => On.Value
            ? "on, " + Snow.M(Radius.Value) + " round trunks, " + Snow.F(TrunkPercent.Value, "0") + " % of the game's own snow at the trunk"
            : "off";
        // A few zones of the ring around the player are read each scan, the changed ones' maps made, and the maps
        // published shortly after (`Soon`).
        internal static void Tick(float dt)
        {
            // A new world: what the last one's zones held is cleared, and the published wells with it.
            if (!ReferenceEquals(ZNet.instance, s_world))
            {
                s_world = ZNet.instance;
                s_zones.Clear();
                s_kindCount.Clear();
                s_smallCount.Clear();
                s_zonesWithTrees = 0;
                s_kindsTold = false;
                s_kindOf.Clear();
                s_names.Clear();
                if (s_current.Count > 0) Publish("a new world");
            }
            if (ZNet.instance == null || ZDOMan.instance == null || ZNetScene.instance == null || !Active) return;
            var player = Player.m_localPlayer;
            if (player == null) return;
            s_scanIn -= dt;
            if (s_scanIn <= 0f)
            {
                s_scanIn = ScanEvery;
                var p = player.transform.position;
                int px = BuildupMath.ZoneOf(p.x), pz = BuildupMath.ZoneOf(p.z);
                const int G = Reach * 2 + 1;
                int count = G * G;
                for (int i = 0; i < ZonesPerScan; i++)
                {
                    s_next = (s_next + 1) % count;
                    int zx = px + s_next % G - Reach, zz = pz + s_next / G - Reach;
                    if (NorthIn(zx, zz)) Scan(Zone(zx, zz));
                }
                MakeGrids(px, pz);
            }
            if (s_publishAt >= 0f && Time.time >= s_publishAt) { s_publishAt = -1f; Publish(s_publishWhy ?? "trees"); }
        }
        private static float s_publishAt = -1f;
        private static string s_publishWhy;
        private static void Soon(string why)
        {
            s_publishWhy = why;
            if (s_publishAt < 0f) s_publishAt = Time.time + 0.5f;
        }
        private static void Publish(string why)
        {
            // A map with no well anywhere (off, or no trees) changes nothing but still marks this.
            var ws = new Dictionary<long, byte[]>();
            if (On == null || On.Value)
                foreach (var z in s_zones.Values) if (z.Grid != null) ws[z.Key] = z.Grid;
            s_current = new TreeSet(ws, ++s_version);
            SnowDepth.Invalidate(why, false);
        }
        // True once this spot's terrain's tree wells are made; outside the Deep North there's nothing to wait for.
        internal static bool Settled(Heightmap hm)
        {
            if (!Active) return true;
            if (hm == null) return false;
            var p = hm.transform.position;
            int zx0 = BuildupMath.ZoneOf(p.x), zz0 = BuildupMath.ZoneOf(p.z);
            float now = Time.time;
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                    // The terrain's own zone and its neighbours, those that lie in the Deep North.
                    if (!NorthIn(zx0 + i, zz0 + j)) continue;
                    else
                    {
                        if (!s_zones.TryGetValue(BuildupMath.Key(zx0 + i, zz0 + j), out var z)) return false;
                        if (z.Scanned < NotYet || now - z.Changed < Settle) return false;
                        if (i == 0 && j == 0 && (z.GridDirty || s_publishAt >= 0f)) return false;   // its own wells not made or not published yet
                    }
            return true;
        }
        private static ZoneInfo Zone(int zx, int zz)
        {
            long key = BuildupMath.Key(zx, zz);
            if (!s_zones.TryGetValue(key, out var z)) s_zones[key] = z = new ZoneInfo { Key = key, Zx = zx, Zz = zz };
            return z;
        }
        // Whether any of a 3 x 3 of probe points 37 m apart around the zone's centre is in the Deep North.
        internal static bool NorthIn(int zx, int zz)
        {
            float cx = zx * 64f, cz = zz * 64f, r = 37f;
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                    if (WorldGenerator.IsDeepnorth(cx + i * r, cz + j * r)) return true;
            return false;
        }
        // One read of the zone's objects: its choppable trees are listed and a signature of their places and sizes
        // kept; when that changes, the zone and its neighbours get their maps made again.
        private static void Scan(ZoneInfo z)
        {
            s_objects.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(new Vector3(z.Zx * 64, 0f, z.Zz * 64)), new SimulationDistance(0, 0, false), s_objects, null);
            s_minScans++;
            s_minObjects += s_objects.Count;
            var trees = new List<Tree>();
            int sig = 17;
            foreach (var zdo in s_objects)
            {
                if (zdo == null) continue;
                int prefab = zdo.GetPrefab();
                int kind = KindOf(prefab);
                if (kind == 2 && !s_kindsTold)
                    s_smallCount[prefab] = (s_smallCount.TryGetValue(prefab, out var n) ? n : 0) + 1;
                if (kind == 1)
                {
                    var pos = zdo.GetPosition();
                    float scale = ScaleOf(zdo);
                    trees.Add(new Tree { X = pos.x, Z = pos.z, Scale = scale, Kind = prefab });
                    sig = sig * 31 + (int)Math.Round(pos.x * 4f);
                    sig = sig * 31 + (int)Math.Round(pos.z * 4f);
                    sig = sig * 31 + (int)Math.Round(scale * 100f);
                }
            }
            s_objects.Clear();
            float now = Time.time;
            bool first = z.Scanned < NotYet;
            z.Scanned = now;
            if (sig == z.Sig && !first) return;
            z.Sig = sig;
            z.Trees = trees;
            z.Changed = now;
            if (!s_kindsTold && trees.Count > 0)
            {
                s_zonesWithTrees++;
                foreach (var t in trees)
                    s_kindCount[t.Kind] = (s_kindCount.TryGetValue(t.Kind, out var n) ? n : 0) + 1;
                if (s_zonesWithTrees >= 6) TellKinds();
            }
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                    if (s_zones.TryGetValue(BuildupMath.Key(z.Zx + i, z.Zz + j), out var near)) near.GridDirty = true;
        }
        // Which kind a prefab is (0: not one, 1: choppable, 2: a Destructible tree), cached per prefab.
        private static int KindOf(int hash)
        {
            if (s_kindOf.TryGetValue(hash, out var kind)) return kind;
            var prefab = ZNetScene.instance.GetPrefab(hash);
            kind = 0;
            if (prefab != null)
            {
                if (prefab.GetComponent<TreeBase>() != null) kind = 1;
                else
                {
                    var d = prefab.GetComponent<Destructible>();
                    if (d != null && d.m_destructibleType == DestructibleType.Tree) kind = 2;
                }
                if (kind != 0) s_names[hash] = prefab.name;
            }
            s_kindOf[hash] = kind;
            return kind;
        }
        // The placed object's scale: the `scale` vector if it's set, else the scalar one (default 1).
        private static float ScaleOf(ZDO zdo)
        {
            var v = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            if (v != Vector3.zero) return Math.Abs(v.x);
            return Math.Abs(zdo.GetFloat(ZDOVars.s_scaleScalarHash, 1f));
        }
        // The dirty zones near the player whose neighbours in the Deep North have all been read get their map made;
        // a changed map is logged and published soon after.
        private static void MakeGrids(int px, int pz)
        {
            int changed = 0;
            string where = null;
            foreach (var z in s_zones.Values)
            {
                if (!z.GridDirty || z.Scanned < NotYet || Math.Abs(z.Zx - px) > GridReach || Math.Abs(z.Zz - pz) > GridReach) continue;
                bool ready = true;
                for (int j = -1; j <= 1 && ready; j++)
                    for (int i = -1; i <= 1; i++)
                    {
                        if (i == 0 && j == 0) continue;
                        int nx = z.Zx + i, nz = z.Zz + j;
                        if (NorthIn(nx, nz) && (!s_zones.TryGetValue(BuildupMath.Key(nx, nz), out var n) || n.Scanned < NotYet))
                        {
                            ready = false;
                            break;
                        }
                    }
                if (!ready) continue;
                z.GridDirty = false;
                var grid = GridOf(z, out int trees);
                if (BuildupMath.SameGrid(grid, z.Grid)) continue;
                int before = z.WellSpots;
                z.Grid = grid;
                z.WellSpots = 0;
                if (grid != null)
                    foreach (byte b in grid) if (b < 250) z.WellSpots++;
                changed++;
                s_minChanged++;
                where = Snow.Pos(new Vector3(z.Zx * 64f, 0f, z.Zz * 64f));
                Logs.Info("tree-zone", "Tree wells: the terrain at " + where + ": " + trees + " trees reach it (" + Kinds(z) + "), wells of about " + Snow.M(Radius.Value) + " on " + z.WellSpots + " spots (" + before + " before); the snow there is " + Snow.F(TrunkPercent.Value, "0") + " % of the game's own at the trunks. The terrain there is repainted.", 30f);
            }
            if (changed > 0) Soon("tree wells at " + where + (changed <= 1 ? "" : " and " + (changed - 1) + " more"));
        }
        // The zone's well map out of the trees of it and its neighbours whose wells reach into it.
        private static byte[] GridOf(ZoneInfo z, out int trees)
        {
            s_spots.Clear();
            float x0 = BuildupMath.PointWorld(0, z.Zx), z0 = BuildupMath.PointWorld(0, z.Zz);
            float x1 = x0 + 64f, z1 = z0 + 64f;
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                    if (s_zones.TryGetValue(BuildupMath.Key(z.Zx + i, z.Zz + j), out var n))
                        foreach (var t in n.Trees)
                        {
                            float r = BuildupMath.WellRadius(Radius.Value, t.Scale);
                            if (t.X + r < x0 || t.X - r > x1 || t.Z + r < z0 || t.Z - r > z1) continue;
                            s_spots.Add(new TreeSpot(t.X, t.Z, r));
                        }
            trees = s_spots.Count;
            return BuildupMath.WellGrid(z.Zx, z.Zz, s_spots);
        }
        private static string Kinds(ZoneInfo z)
        {
            var counts = new Dictionary<int, int>();
            foreach (var t in z.Trees) counts[t.Kind] = (counts.TryGetValue(t.Kind, out var n) ? n : 0) + 1;
            if (counts.Count == 0) return "none in it";
            return string.Join(", ", counts.OrderByDescending(kv => kv.Value).Take(4).Select(kv => Name(kv.Key) + " x" + kv.Value).ToArray()) + " in it";
        }
        private static string Name(int hash) => s_names.TryGetValue(hash, out var name) ? name : hash.ToString();
        private static void TellKinds()
        {
            s_kindsTold = true;
            Logs.Always("Tree wells: trees in the Deep North near you (the game's choppable trees, TreeBase): "
                + string.Join(", ", s_kindCount.OrderByDescending(kv => kv.Value).Take(10).Select(kv => Name(kv.Key) + " x" + kv.Value).ToArray())
                + "; smaller ones that get no well (Destructible trees): "
                + (s_smallCount.Count == 0 ? "none" : string.Join(", ", s_smallCount.OrderByDescending(kv => kv.Value).Take(10).Select(kv => Name(kv.Key) + " x" + kv.Value).ToArray()))
                + ". Tree wells " + Describe() + ".");
        }
        // Logs the game's own snow_tree op (at most once a minute) with the nearest tree to it.
        internal static void TellTreeOp(Vector3 pos, string source)
        {
            if (!Logs.Due("tree-op", 60f) || ZDOMan.instance == null || ZNetScene.instance == null) return;
            s_objects.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(0, 0, false), s_objects, null);
            ZDO nearest = null;
            float best = 5f;
            foreach (var zdo in s_objects)
            {
                if (zdo == null) continue;
                float d = Vector2.Distance(new Vector2(zdo.GetPosition().x, zdo.GetPosition().z), new Vector2(pos.x, pos.z));
                if (d < best && KindOf(zdo.GetPrefab()) != 0) { best = d; nearest = zdo; }
            }
            s_objects.Clear();
            var prefab = nearest != null ? ZNetScene.instance.GetPrefab(nearest.GetPrefab()) : null;
            Logs.Info("tree-op", "Tree wells: the game's snow_tree op (it clears snow 2 m round) at " + Snow.Pos(pos)
                + " (made " + (source == "None" || source == "Other" ? "with no character at work" : "by " + source.ToLowerInvariant())
                + "); nearest tree " + (prefab != null ? prefab.name + " " + Snow.M(best) + " away" : "none within 5 m")
                + ". It changes saved ground, which tree wells leave as it is.", 60f);
        }
        internal static string Here(Vector3 p)
        {
            if (!Active) return "tree wells off";
            float open = s_current.Open(p.x, p.z);
            // The nearest known tree in this zone and its neighbours.
            ZoneInfo z = null;
            s_zones.TryGetValue(BuildupMath.Key(BuildupMath.ZoneOf(p.x), BuildupMath.ZoneOf(p.z)), out z);
            float best = float.MaxValue;
            string bestName = null;
            if (z != null)
                for (int j = -1; j <= 1; j++)
                    for (int i = -1; i <= 1; i++)
                        if (s_zones.TryGetValue(BuildupMath.Key(z.Zx + i, z.Zz + j), out var near))
                            foreach (var tr in near.Trees)
                            {
                                float d = Mathf.Sqrt((tr.X - p.x) * (tr.X - p.x) + (tr.Z - p.z) * (tr.Z - p.z));
                                if (d < best) { best = d; bestName = Name(tr.Kind); }
                            }
            return (open >= 1f ? "no tree well here" : "in a tree well: " + Snow.F((1f - open) * 100f, "0") + " % of the way down to the trunk's snow")
                + (bestName != null ? "; nearest tree " + bestName + " " + Snow.M(best) + " away" : "; no tree known near")
                + (z == null || z.Scanned < NotYet ? " (this terrain's trees weren't read yet)" : "");
        }
        // The last minute's counts, which are reset here.
        internal static string TakeMinute()
        {
            if (!Active) return "tree wells off";
            int grids = 0, spots = 0, trees = 0;
            foreach (var z in s_zones.Values) { trees += z.Trees.Count; if (z.Grid != null) { grids++; spots += z.WellSpots; } }
            string s = trees + " trees known, wells on " + spots + " spots in " + grids + " pieces of terrain"
                + (s_minScans > 0 ? " (" + s_minScans + " looks at " + s_minObjects + " objects" + (s_minChanged > 0 ? ", " + s_minChanged + " maps changed" : "") + ")" : "");
            s_minScans = s_minChanged = s_minObjects = 0;
            return s;
        }
        private static int s_minScans, s_minChanged, s_minObjects;
        internal static string Status()
        {
            int grids = 0, spots = 0, trees = 0;
            foreach (var z in s_zones.Values) { trees += z.Trees.Count; if (z.Grid != null) { grids++; spots += z.WellSpots; } }
            return "Tree wells: " + Describe() + "; " + trees + " trees known, wells on " + spots + " spots in " + grids + " pieces of terrain";
        }
    }
}
