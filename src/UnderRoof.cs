using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SnowDay
{
    /// <summary>
    /// Deep North ground under a roof: the game's own roof test (a building piece above the point or lying on it,
    /// leaving out pieces the game lets rain through and triggers) for every grid point of the loaded Deep North
    /// terrain, one piece of terrain at a time. Roofed ground keeps the game's own snow (No build-up under roofs),
    /// except within Snow under roof edges of open sky (Edge); banks and refill never go under a roof.
    /// Its Harmony patches, if any, are applied by SnowBuildup.Apply.
    /// </summary>
    internal static class UnderRoof
    {
        // a piece of terrain is tested this often, in turn
        private const float TestEvery = 0.25f;

        private sealed class Roofs
        {
            internal bool[] Covered;
            internal RoofState[] States;
            internal int Roofed, Edge;
            internal long Key;
        }

        private static readonly Dictionary<Heightmap, Roofs> s_roofs = new Dictionary<Heightmap, Roofs>();
        // The published roof states by zone key; never changed once made, so any thread may read it.
        private static volatile Dictionary<long, RoofState[]> s_states = new Dictionary<long, RoofState[]>();
        private static readonly RaycastHit[] s_up = new RaycastHit[32];
        private static Collider[] s_pieces = new Collider[256];
        private static int s_mask = -1;
        private static float s_testIn;
        private static int s_next;
        private static int s_minuteTests, s_minuteChanged;

        /// <summary>Snow under roof edges changed: the edge classes are worked out again.</summary>
        internal static void Reclassify()
        {
            foreach (KeyValuePair<Heightmap, Roofs> e in s_roofs) Classify(e.Key, e.Value);
            Publish();
            SnowDepth.Invalidate("Snow under roof edges " + Snow.M(SnowBuildup.RoofEdge.Value), true);
        }

        /// <summary>Tests the next loaded Deep North piece of terrain; a change draws the terrain again.</summary>
        internal static void Tick(float dt)
        {
            foreach (Heightmap gone in s_roofs.Keys.Where(hm => hm == null).ToArray()) { s_roofs.Remove(gone); Publish(); }
            s_testIn -= dt;
            if (s_testIn > 0f) return;
            s_testIn = TestEvery;
            List<Heightmap> all = Heightmap.GetAllHeightmaps().Where(hm => hm != null && !hm.IsDistantLod && SnowDepth.North(hm)).ToList();
            if (all.Count == 0) return;
            Heightmap next = all[s_next++ % all.Count];
            if (Test(next)) SnowDepth.Invalidate("roofs at " + Snow.Pos(next.transform.position));
        }

        // The sky test of every grid point of a piece of terrain; true when its roofs changed.
        private static bool Test(Heightmap hm)
        {
            if (s_mask < 0) s_mask = LayerMask.GetMask("piece", "piece_nonsolid");
            int w = hm.m_width, n = w + 1;
            float s = hm.m_scale;
            Vector3 o = hm.transform.position;
            bool[] covered = new bool[n * n];
            float half = w * s * 0.5f + s;
            int found;
            while ((found = Physics.OverlapBoxNonAlloc(new Vector3(o.x, o.y, o.z), new Vector3(half, 10000f, half), s_pieces, Quaternion.identity, s_mask)) >= s_pieces.Length)
                s_pieces = new Collider[s_pieces.Length * 2];
            for (int c = 0; c < found; c++)
            {
                Bounds b = s_pieces[c].bounds;
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float px = RefillMath.PointWorld(x, o.x, s, w), pz = RefillMath.PointWorld(y, o.z, s, w);
                        if (covered[y * n + x] || px < b.min.x || px > b.max.x || pz < b.min.z || pz > b.max.z) continue;
                        covered[y * n + x] = Covers(new Vector3(px, Snow.GroundAt(new Vector3(px, 0f, pz)), pz));
                        s_minuteTests++;
                    }
            }
            bool had = s_roofs.TryGetValue(hm, out Roofs was);
            if (had && was.Covered.SequenceEqual(covered)) return false;
            Roofs now = new Roofs { Covered = covered, Key = BuildupMath.Key(BuildupMath.ZoneOf(o.x), BuildupMath.ZoneOf(o.z)) };
            Classify(hm, now);
            s_roofs[hm] = now;
            Publish();
            s_minuteChanged++;
            return had || now.Roofed + now.Edge > 0;
        }

        // The game's roof test at one spot on the ground: a piece above it, or lying on it.
        private static bool Covers(Vector3 ground)
        {
            int hits = Physics.RaycastNonAlloc(ground + Vector3.down * 0.5f, Vector3.up, s_up, RoofMath.RayLength, s_mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits; i++)
            {
                Collider c = s_up[i].collider;
                if (c != null && RoofMath.Covers(false, c.CompareTag("leaky"), c.isTrigger)) return true;
            }
            return false;
        }

        // Covered points within Snow under roof edges of an open one are edges; the rest are roofed.
        private static void Classify(Heightmap hm, Roofs roofs)
        {
            int n = hm.m_width + 1;
            float edge = SnowBuildup.RoofEdge != null ? SnowBuildup.RoofEdge.Value : 1f;
            int reach = Mathf.FloorToInt(edge / hm.m_scale);
            roofs.States = new RoofState[n * n];
            roofs.Roofed = roofs.Edge = 0;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    if (!roofs.Covered[y * n + x]) continue;
                    bool open = false;
                    for (int j = -reach; j <= reach && !open; j++)
                        for (int i = -reach; i <= reach && !open; i++)
                        {
                            int xx = x + i, yy = y + j;
                            open = xx >= 0 && yy >= 0 && xx < n && yy < n && !roofs.Covered[yy * n + xx]
                                && (i * i + j * j) * hm.m_scale * hm.m_scale <= edge * edge;
                        }
                    roofs.States[y * n + x] = open ? RoofState.Edge : RoofState.Roofed;
                    if (open) roofs.Edge++; else roofs.Roofed++;
                }
        }

        // Each piece of terrain's roof states, by the zone it stands on.
        private static void Publish()
        {
            Dictionary<long, RoofState[]> states = new Dictionary<long, RoofState[]>();
            foreach (Roofs r in s_roofs.Values) states[r.Key] = r.States;
            s_states = states;
        }

        /// <summary>The roof over the grid point nearest to (x, z) of the loaded terrain: Open where none is known; any thread may ask.</summary>
        internal static RoofState At(float x, float z)
        {
            int zx = BuildupMath.ZoneOf(x), zz = BuildupMath.ZoneOf(z);
            if (!s_states.TryGetValue(BuildupMath.Key(zx, zz), out RoofState[] states)) return RoofState.Open;
            int gx = (int)(x - BuildupMath.PointWorld(0, zx) + 0.5f), gy = (int)(z - BuildupMath.PointWorld(0, zz) + 0.5f);
            return states[gy * 65 + gx];
        }

        internal static string TakeMinute()
        {
            string line = s_minuteTests == 0 && s_minuteChanged == 0 ? "no sky tests"
                : s_minuteTests + " sky tests, " + s_minuteChanged + " pieces of terrain whose roofs changed";
            s_minuteTests = s_minuteChanged = 0;
            return line;
        }

        internal static string Describe()
        {
            int roofed = s_roofs.Values.Sum(r => r.Roofed), edge = s_roofs.Values.Sum(r => r.Edge);
            return (SnowBuildup.RoofRule ? "no build-up under roofs, snow under roof edges " + Snow.M(SnowBuildup.RoofEdge.Value) : "build-up under roofs too")
                + " (" + roofed + " roofed and " + edge + " edge points on " + s_roofs.Count + " pieces of terrain tested)";
        }

        internal static string Here(Vector3 pos)
        {
            RoofState state = At(pos.x, pos.z);
            return state == RoofState.Open ? "open sky at " + Snow.Pos(pos) + "."
                : (state == RoofState.Edge ? "under a roof edge (within " + Snow.M(SnowBuildup.RoofEdge.Value) + " of open sky)" : "under a roof")
                    + " at " + Snow.Pos(pos) + (SnowBuildup.RoofRule ? "." : "; No build-up under roofs is off.");
        }

        /// <summary>Puts RefillSkip.Roof into the area for each grid point of the terrain under a roof.</summary>
        internal static void Mark(byte[] area, Heightmap hm, int w)
        {
            if (!s_roofs.TryGetValue(hm, out Roofs roofs) || roofs.States.Length != (w + 1) * (w + 1)) return;
            for (int i = 0; i < roofs.States.Length; i++)
                if (roofs.States[i] != RoofState.Open) SnowTerrain.Put(area, i, RefillSkip.Roof);
        }
    }
}
