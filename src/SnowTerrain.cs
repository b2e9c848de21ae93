/*
 * Reads and writes the game's private terrain state through field accessors that Init resolves
 * once, so Init must run before anything else here. Save pushes a snow change into a terrain
 * component the local peer owns and reports whether the game's networked data actually changed.
 * MarkClear fills a byte array of skip codes, one per grid point, with a row stride of width plus
 * one. The codes come from location clear circles, roofs, placed pieces, fires, heat areas and
 * players, and Put keeps the highest-priority code for each point. The collider array and the
 * fire-reach cache are static and shared by every call without locking. SampleBox tracks an
 * integer bounding box, and SnowMeshBuffers holds fixed-size mesh arrays for a 17-point grid cube.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SnowDay
{
    // The game's TerrainComp accessors, wrapped once.
    internal static class SnowTerrain
    {
        /// <summary>
        /// This is the same list object the game's static field holds, not a copy, so it always
        /// reflects the live terrain components.
        /// </summary>
        internal static List<TerrainComp> All;
        internal static AccessTools.FieldRef<TerrainComp, Color[]> Mask;
        internal static AccessTools.FieldRef<TerrainComp, bool[]> Modified;
        internal static AccessTools.FieldRef<TerrainComp, Heightmap> Hmap;
        internal static AccessTools.FieldRef<TerrainComp, ZNetView> NView;
        internal static AccessTools.FieldRef<TerrainComp, bool> Initialized;
        internal static AccessTools.FieldRef<TerrainComp, int> Width;
        internal static AccessTools.FieldRef<TerrainComp, int> Operations;
        internal static AccessTools.FieldRef<TerrainComp, Vector3> LastOpPoint;
        internal static AccessTools.FieldRef<TerrainComp, float> LastOpRadius;
        internal static AccessTools.FieldRef<Heightmap, HeightmapBuilder.HMBuildData> BuildData;

        /// <summary>
        /// One boxed argument array is reused for every reflective Save(true) call, so no array is
        /// allocated per save.
        /// </summary>
        private static readonly object[] s_saveArgs = new object[] { true };
        private static System.Reflection.MethodInfo s_save;
        private static System.Reflection.FieldInfo s_locations;
        /// <summary>
        /// Instance ids of locations already logged; the set is never cleared, so each location
        /// logs at most once while the game runs.
        /// </summary>
        private static readonly HashSet<int> s_locationsLogged = new HashSet<int>();

        /// <summary>
        /// Only three members are checked. Init sets All first and s_save last, so a throw partway
        /// through leaves Ready false and a later Init tries again.
        /// </summary>
        internal static bool Ready => All != null && s_save != null && Mask != null;

        internal static void Init()
        {
            if (Ready)
            {
                return;
            }
            // A missing field and a value of the wrong type both give null here and end in the
            // exception below.
            All = AccessTools.Field(typeof(TerrainComp), "s_instances")?.GetValue(null) as List<TerrainComp>;
            if (All == null)
            {
                throw new MissingFieldException("TerrainComp.s_instances");
            }
            Mask = AccessTools.FieldRefAccess<TerrainComp, Color[]>("m_paintMask");
            Modified = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");
            Hmap = AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
            NView = AccessTools.FieldRefAccess<TerrainComp, ZNetView>("m_nview");
            Initialized = AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");
            Width = AccessTools.FieldRefAccess<TerrainComp, int>("m_width");
            Operations = AccessTools.FieldRefAccess<TerrainComp, int>("m_operations");
            LastOpPoint = AccessTools.FieldRefAccess<TerrainComp, Vector3>("m_lastOpPoint");
            LastOpRadius = AccessTools.FieldRefAccess<TerrainComp, float>("m_lastOpRadius");
            BuildData = AccessTools.FieldRefAccess<Heightmap, HeightmapBuilder.HMBuildData>("m_buildData");
            s_locations = AccessTools.Field(typeof(Location), "s_allLocations");
            s_save = AccessTools.Method(typeof(TerrainComp), "Save", new Type[] { typeof(bool) })
                ?? throw new MissingMethodException("TerrainComp.Save(bool)");
        }

        internal static bool Owned(TerrainComp tc)
        {
            // Ownership is false for a null component, a missing or invalid view, or a view
            // another peer owns; Save writes nothing unless this passes.
            ZNetView view = tc != null ? NView(tc) : null;
            return view != null && view.IsValid() && view.IsOwner();
        }

        // The terrain's answer to a change: count the operation, and ask the game to
        // save it and send it. Returns false (and counts nothing) when we don't own
        // this piece of ground.
        internal static bool Save(TerrainComp tc, Vector3 centre, float radius, string who, bool quiet = false)
        {
            if (!Owned(tc))
            {
                return false;
            }
            ZDO zdo = NView(tc).GetZDO();
            // The revision is read before the game's Save so the comparison further down can tell
            // whether Save changed the networked data.
            uint before = zdo.DataRevision;
            // The operation count, last point and radius are set before Save runs and stay set
            // even when the revision doesn't move.
            Operations(tc) = Operations(tc) + 1;
            LastOpPoint(tc) = centre;
            LastOpRadius(tc) = radius;
            s_save.Invoke(tc, s_saveArgs);
            Hmap(tc)?.Poke(1, true);
            if (ClutterSystem.instance != null)
            {
                ClutterSystem.instance.ResetGrass(centre, radius);
            }
            // Refill stamps are written only when the revision moved; with quiet set, a failed
            // save still returns false but logs nothing.
            bool landed = zdo.DataRevision != before;
            if (landed)
            {
                SnowRefill.WriteStamps(tc, true);
            }
            if (!landed && !quiet)
            {
                // The terrain ignored the Save (its data didn't change).
                Logs.Warn("terrain-save", who + ": the terrain at " + Snow.Pos(tc.transform.position) + " was given snow but the game didn't save it (its data didn't change), so the other players may not see it until the next change there.", 60f);
            }
            return landed;
        }

        internal static uint Revision(TerrainComp tc)
        {
            ZNetView view = tc != null ? NView(tc) : null;
            // 0 stands for no readable revision: a null component, no view or an invalid one.
            return view != null && view.IsValid() ? view.GetZDO().DataRevision : 0u;
        }

        private static Collider[] s_hits;
        /// <summary>
        /// A piece whose lowest point sits more than this many metres above the ground is skipped;
        /// the value also widens the piece query box.
        /// </summary>
        internal const float HighAbove = 12f;
        internal const float DefaultMelt = 5f;
        internal const float MaxMelt = 12f;

        /// <summary>
        /// -1 means the layer mask isn't built yet; the first MarkPieces call fills it.
        /// </summary>
        private static int s_pieceMask = -1;
        private static readonly Dictionary<int, float> s_fireReach = new Dictionary<int, float>();

        internal static bool MarkClear(byte[] area, Heightmap hm, int w, float cx, float cz, float half, float buildingMargin, float fireMargin, List<Vector3> players, float playerRadius)
        {
            Vector3 o = hm.transform.position;
            float scale = hm.m_scale;
            // Negative margins count as zero.
            float bm = Math.Max(0f, buildingMargin);
            float fm = Math.Max(0f, fireMargin);

            // Put keeps the strongest code whatever the order, so these passes could run in any
            // order. A false return leaves area holding only the location and roof marks, because
            // MarkPieces fails before marking anything.
            MarkLocations(area, o, scale, w, cx, cz, half);
            UnderRoof.Mark(area, hm, w);
            if (!MarkPieces(area, hm, o, scale, w, cx, cz, half, bm, fm))
            {
                return false;
            }

            MarkHeat(area, o, scale, w, cx, cz, half, fm);

            // Where people stand in this chunk is never snow, so nobody who stops
            // walking waits for the next rain.
            if (players != null)
            {
                foreach (Vector3 p in players)
                {
                    MarkDisc(area, o, scale, w, p.x, p.z, playerRadius, RefillSkip.Player);
                }
            }
            return true;
        }

        // The stronger reason names the cell.
        internal static void Put(byte[] area, int i, RefillSkip code)
        {
            // Only a strictly higher priority replaces the stored code, so the final code of a
            // point doesn't depend on which pass marked it first.
            if (RefillMath.Priority(code) > RefillMath.Priority((RefillSkip)area[i]))
            {
                area[i] = (byte)code;
            }
        }

        // The fields under a world rectangle.
        internal static void MarkRect(byte[] area, Vector3 o, float scale, int w, float x0w, float x1w, float z0w, float z1w, RefillSkip code)
        {
            // Span turns each world range into grid index bounds, used inclusively below; a
            // point's slot is z * (w + 1) + x.
            RefillMath.Span(x0w, x1w, o.x, scale, w, out int x0, out int x1);
            RefillMath.Span(z0w, z1w, o.z, scale, w, out int z0, out int z1);
            int stride = w + 1;
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    Put(area, z * stride + x, code);
                }
            }
        }

        // The fields under a world circle.
        internal static void MarkDisc(byte[] area, Vector3 o, float scale, int w, float cx, float cz, float r, RefillSkip code)
        {
            // A zero or negative radius marks nothing.
            if (r <= 0f)
            {
                return;
            }
            RefillMath.Span(cx - r, cx + r, o.x, scale, w, out int x0, out int x1);
            RefillMath.Span(cz - r, cz + r, o.z, scale, w, out int z0, out int z1);
            int stride = w + 1;
            float r2 = r * r;
            for (int z = z0; z <= z1; z++)
            {
                // Each grid point is tested by its own world position, comparing squared distance
                // with r squared, so only points inside the circle are marked.
                float dz = RefillMath.PointWorld(z, o.z, scale, w) - cz;
                for (int x = x0; x <= x1; x++)
                {
                    float dx = RefillMath.PointWorld(x, o.x, scale, w) - cx;
                    if (dx * dx + dz * dz <= r2)
                    {
                        Put(area, z * stride + x, code);
                    }
                }
            }
        }

        // The square this cell owns decides whether a thing's reach can touch it at all.
        private static bool Outside(float cx, float cz, float half, float x, float z, float r)
            => x + r < cx - half || x - r > cx + half || z + r < cz - half || z - r > cz + half;

        // One box query around the square finds every piece collider in (or near) it;
        // each is judged by its own bounds. Pieces high above the ground are skipped,
        // and a fireplace also marks the ground its heat reaches.
        private static bool MarkPieces(byte[] area, Heightmap hm, Vector3 o, float scale, int w, float cx, float cz, float half, float bm, float fm)
        {
            if (s_pieceMask == -1)
            {
                s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            }
            if (s_hits == null)
            {
                s_hits = new Collider[4096];
            }
            // With half 32, bm 2 and fm 3, keep is 32 + 1 + max(2, 12 + 3) = 48, so the query
            // reaches 16 m past the square. The 2000 m half-height reaches far above and below the
            // chunk's height.
            float keep = half + 1f + Math.Max(bm, HighAbove + fm);
            int found = Physics.OverlapBoxNonAlloc(
                new Vector3(cx, o.y, cz), new Vector3(keep, 2000f, keep),
                s_hits, Quaternion.identity, s_pieceMask, QueryTriggerInteraction.Ignore);
            // A count equal to the array length counts as full, since the query may have had more
            // colliders than it had room for.
            if (found >= s_hits.Length)
            {
                return false; // the array was full: a pass that skipped some would un-mark ground
            }
            for (int n = 0; n < found; n++)
            {
                Collider c = s_hits[n];
                if (c == null)
                {
                    continue;
                }
                Bounds b = c.bounds;
                float ground;
                // Ground height comes from this chunk first, then from any heightmap, then from
                // the collider's own bottom; that last fallback means the height test below never
                // skips the piece.
                if (!hm.GetWorldHeight(b.center, out ground) && !Heightmap.GetHeight(b.center, out ground))
                {
                    ground = b.min.y;
                }
                if (b.min.y > ground + HighAbove)
                {
                    continue; // never over the ground at all: a chimney top, a roof, a sail
                }
                // The bounds' extents magnitude is the half-diagonal, so the test measures
                // generously from the centre; the marked rectangle is the bounds grown by bm on
                // each side.
                if (!Outside(cx, cz, half, b.center.x, b.center.z, b.extents.magnitude + bm))
                {
                    MarkRect(area, o, scale, w, b.min.x - bm, b.max.x + bm, b.min.z - bm, b.max.z + bm, RefillSkip.Building);
                }
                // Fire reach is checked for every piece that wasn't skipped as high, whether or
                // not it passed the building test.
                float reach = FireReach(c);
                if (reach > 0f && !Outside(cx, cz, half, b.center.x, b.center.z, reach + fm))
                {
                    MarkDisc(area, o, scale, w, b.center.x, b.center.z, reach + fm, RefillSkip.Fire);
                }
            }
            return true;
        }

        // How far a placed fire keeps the ground around it clear, in metres: its snow
        // melter's radius, or 5 when it has none, held between 5 and 12. Anything that
        // isn't a fireplace reaches nowhere.
        private static float FireReach(Collider c)
        {
            // Results are cached by collider instance id, so the component lookup runs once per
            // collider; non-fires are cached as 0 too.
            int id = c.GetInstanceID();
            if (s_fireReach.TryGetValue(id, out float got))
            {
                return got;
            }
            float reach = 0f;
            Fireplace fire = c.GetComponentInParent<Fireplace>();
            if (fire != null)
            {
                TerrainOp op = fire.m_snowMelter != null ? fire.m_snowMelter.GetComponent<TerrainOp>() : null;
                reach = op != null ? op.GetRadius() : DefaultMelt;
                // A melter radius of 3 becomes 5, 20 becomes 12, and 8 stays 8.
                reach = Mathf.Clamp(reach, DefaultMelt, MaxMelt);
            }
            // The whole cache is dropped once it passes 16384 entries, which bounds its size;
            // later calls simply recompute.
            if (s_fireReach.Count > 16384)
            {
                s_fireReach.Clear();
            }
            s_fireReach[id] = reach;
            return reach;
        }

        private static void MarkHeat(byte[] area, Vector3 o, float scale, int w, float cx, float cz, float half, float fm)
        {
            // Every active EffectArea that makes heat, each circle with the extra margin.
            // An area whose radius can't be read is ignored, not fatal.
            foreach (EffectArea a in EffectArea.GetAllAreas())
            {
                // The type is tested as a bit flag, so an area counts whenever the Heat bit is
                // set, whatever other bits it also has.
                if (a == null || (a.m_type & EffectArea.Type.Heat) == 0 || !a.isActiveAndEnabled)
                {
                    continue;
                }
                float r;
                try
                {
                    r = a.GetRadius() + fm;
                }
                catch (Exception)
                {
                    continue;
                }
                Vector3 p = a.transform.position;
                if (Outside(cx, cz, half, p.x, p.z, r))
                {
                    continue;
                }
                MarkDisc(area, o, scale, w, p.x, p.z, r, RefillSkip.Fire);
            }
        }

        // Every ground a game location painted clear (`m_paintCleared` on a
        // non-player modifier).
        private static void MarkLocations(byte[] area, Vector3 o, float scale, int w, float cx, float cz, float half)
        {
            List<TerrainModifier> all = TerrainModifier.GetAllInstances();
            if (all == null)
            {
                return;
            }
            foreach (TerrainModifier tm in all)
            {
                // Only enabled, non-player modifiers that paint cleared ground with a positive
                // radius mark anything.
                if (tm == null || !tm.enabled || !tm.m_paintCleared || tm.m_playerModifiction || tm.m_paintRadius <= 0f)
                {
                    continue;
                }
                Vector3 p = tm.transform.position;
                if (Outside(cx, cz, half, p.x, p.z, tm.m_paintRadius))
                {
                    continue;
                }
                MarkDisc(area, o, scale, w, p.x, p.z, tm.m_paintRadius, RefillSkip.Location);
            }

            // Runs only when the mod is switched on, or when Enabled isn't set.
            if (Logs.Enabled == null || Logs.Enabled.Value)
            {
                LogLocations(cx, cz, half);
            }
        }

        // Each game location with its own cleared ground, logged once (its instance id
        // is the key).
        private static void LogLocations(float cx, float cz, float half)
        {
            // This is null when Init didn't find the field or the value isn't a list of locations;
            // logging is then skipped silently.
            var all = s_locations?.GetValue(null) as List<Location>;
            if (all == null)
            {
                return;
            }
            foreach (Location loc in all)
            {
                if (loc == null || loc.m_exteriorRadius <= 0f)
                {
                    continue;
                }
                Vector3 p = loc.transform.position;
                if (Outside(cx, cz, half, p.x, p.z, loc.m_exteriorRadius))
                {
                    continue;
                }
                // HashSet.Add returns false for an id already seen, which is what skips repeats.
                if (!s_locationsLogged.Add(loc.GetInstanceID()))
                {
                    continue;
                }
                int circles = 0;
                float widest = 0f;
                // Only the child modifiers that would count as cleared ground are tallied, along
                // with the largest radius among them.
                foreach (TerrainModifier tm in loc.GetComponentsInChildren<TerrainModifier>())
                {
                    if (tm == null || !tm.m_paintCleared || tm.m_playerModifiction || tm.m_paintRadius <= 0f)
                    {
                        continue;
                    }
                    circles++;
                    widest = Math.Max(widest, tm.m_paintRadius);
                }
                Logs.Info("location-ground", "Villages and ruins: " + Utils.GetPrefabName(loc.gameObject) + " at " + Snow.Pos(p) + " has a placing radius of " + Snow.M(loc.m_exteriorRadius) + " (1.0.0 kept no banks and no refill in all of it); its own cleared ground is " + (circles == 0 ? "nothing (no painted terrain), so only its own pieces are kept clear" : circles + " painted circle" + (circles == 1 ? "" : "s") + ", the largest " + Snow.M(widest) + " round") + ".", 1f);
            }
        }
    }

    internal struct SampleBox
    {
        /// <summary>
        /// These are inclusive bounds over every point added; while Any is false the box is empty
        /// and these fields mean nothing.
        /// </summary>
        internal int X0, Y0, Z0, X1, Y1, Z1;
        internal bool Any;

        internal void Add(int x, int y, int z)
        {
            if (!Any)
            {
                X0 = X1 = x; Y0 = Y1 = y; Z0 = Z1 = z; Any = true;
                return;
            }
            // The else-if is enough, because after the first point X0 <= X1 and no value can be
            // both below X0 and above X1. For example, Add(3,..), Add(1,..) and then Add(5,..)
            // leave X0 at 1 and X1 at 5.
            if (x < X0) X0 = x; else if (x > X1) X1 = x;
            if (y < Y0) Y0 = y; else if (y > Y1) Y1 = y;
            if (z < Z0) Z0 = z; else if (z > Z1) Z1 = z;
        }
    }

    internal sealed class SnowMeshBuffers
    {
        /// <summary>
        /// 17 points per side gives 4913 grid points, and the per-point arrays below are sized so
        /// every point can carry a vertex.
        /// </summary>
        private const int Grid = 17;

        internal int Verts;
        internal int Indices;
        internal readonly float[] Pos = new float[Grid * Grid * Grid * 3];
        internal readonly float[] Nrm = new float[Grid * Grid * Grid * 3];
        internal readonly float[] Uv = new float[Grid * Grid * Grid * 2];
        /// <summary>
        /// A 17-point side has 16 cells, so there are 4096 cells with room for 18 indices (six
        /// triangles) each, 73728 in all.
        /// </summary>
        internal readonly int[] Idx = new int[(Grid - 1) * (Grid - 1) * (Grid - 1) * 18];
        /// <summary>
        /// Holds one int per grid point, matching the vertex arrays' point count.
        /// </summary>
        internal readonly int[] CellVert = new int[Grid * Grid * Grid];
    }
}
