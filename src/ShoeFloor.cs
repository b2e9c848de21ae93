/*
 * Keeps a mesh collider, with no renderer, under a snowshoe wearer so they stand on top of the
 * snow instead of on the ground beneath it. Keep decides when a rebuild is due. Build samples
 * ground height and snow depth on a square grid around the wearer's cell, drops points whose snow
 * column holds a building piece, and turns the rest into support heights through ShoeMath. The
 * collider gets a new mesh only when it differs from the last one built. All state is static, so
 * there is one floor at a time; Off switches it off, and Forget tears it down. Nearby characters,
 * items and vehicles are set to ignore the floor, and two Harmony patches take it out of the
 * creatures' navmesh tile builds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace SnowDay
{
    /// <summary>
    /// The snow under a player wearing snowshoes. It is only a surface the wearer stands on:
    /// other characters, items and vehicles pass through it.
    /// </summary>
    internal static class ShoeFloor
    {
        /// <summary>
        /// Used as the name of both the GameObject and the Mesh.
        /// </summary>
        internal const string Name = "sylero_sd_snowshoe_floor";
        /// <summary>
        /// Null until Make succeeds and again after Forget; Active and the navmesh patches test it.
        /// </summary>
        internal static MeshCollider Col;
        private static GameObject s_go;
        private static Mesh s_mesh;
        /// <summary>
        /// int.MinValue means no floor has been placed yet, so the next Keep builds at the wearer's
        /// own cell.
        /// </summary>
        private static int s_cx = int.MinValue;
        private static int s_cz;

        /// <summary>
        /// One slot per grid point, indexed through ShoeMath.Index; the arrays are reused by every
        /// Build, so building allocates no per-point storage.
        /// </summary>
        private const int N = ShoeMath.Side * ShoeMath.Side;
        private static readonly Vector3[] s_verts = new Vector3[N];
        /// <summary>
        /// The vertices last handed to the collider, kept so Changed can tell whether a new cook is
        /// needed.
        /// </summary>
        private static readonly Vector3[] s_built = new Vector3[N];
        private static readonly float[] s_ground = new float[N];
        private static readonly float[] s_depth = new float[N];
        /// <summary>
        /// Support is 0 at points with no height, or whose snow column is blocked; those points
        /// then take part in no triangle.
        /// </summary>
        private static readonly float[] s_support = new float[N];
        private static readonly bool[] s_ok = new bool[N];
        private static readonly bool[] s_blocked = new bool[N];
        private static readonly List<int> s_tris = new List<int>(ShoeMath.Side * ShoeMath.Side * 6);
        /// <summary>
        /// The triangles last handed to the collider, compared index by index in Changed.
        /// </summary>
        private static readonly List<int> s_builtTris = new List<int>(ShoeMath.Side * ShoeMath.Side * 6);
        /// <summary>
        /// Shared result buffer for both overlap queries; hits past its 64 slots are not reported.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[64];
        /// <summary>
        /// Instance ids of colliders already paired with the floor, so each gets IgnoreCollision
        /// once per pairing round.
        /// </summary>
        private static readonly HashSet<int> s_ignoredIds = new HashSet<int>();
        /// <summary>
        /// The same colliders, kept so the pairs can be set again after a re-cook.
        /// </summary>
        private static readonly List<Collider> s_ignored = new List<Collider>();

        /// <summary>
        /// -2 means not looked up yet, -1 means no usable layer, any other value is the layer the
        /// floor is on.
        /// </summary>
        private static int s_layer = -2;
        /// <summary>
        /// -1 marks the masks as not looked up; GetMask never returns -1, so the lookup runs once.
        /// </summary>
        private static int s_pieceMask = -1;
        internal static string LayerText = "not made yet";
        internal static bool Active => Col != null && Col.enabled;
        /// <summary>True while the snow under the wearer is cut back to a 45-degree climb from the feet.</summary>
        internal static bool Capped => s_capped;
        /// <summary>
        /// The wearer's height at the last build; Keep compares it with the current height while
        /// the snow is capped.
        /// </summary>
        private static float s_feet;
        /// <summary>
        /// Time of the last build, used by Keep to space builds apart.
        /// </summary>
        private static float s_at;
        private static bool s_capped;
        /// <summary>
        /// Whether the last build made at least one triangle; Keep returns it between builds.
        /// </summary>
        private static bool s_any;
        private static int s_otherMask;
        private static readonly Stopwatch s_watch = new Stopwatch();

        /// <summary>
        /// Counters that Build adds to; nothing in this class resets them.
        /// </summary>
        internal static int MinBuilds;
        internal static int MinCooks;
        internal static int MinBlocked;
        internal static int MinCapped;
        internal static double MinMs;
        internal static double MinMostMs;
        internal static string LastBuild = "";
        internal static long Builds;
        internal static long Cooks;
        internal static int Triangles;
        internal static int BlockedNow;
        /// <summary>
        /// Set by BeforeNavTile only when it switched the floor off, so AfterNavTile switches back
        /// on only what it switched off.
        /// </summary>
        private static bool s_navHidden;
        /// <summary>
        /// -1 until the first navmesh tile build is seen, then 1 or 0 for whether that navmesh uses
        /// the floor's layer.
        /// </summary>
        private static int s_navOn = -1;
        internal static int NavHides;

        private static int Layer()
        {
            // The answer is cached after the first call, including a failure (-1).
            if (s_layer != -2) return s_layer;
            int blocker = LayerMask.NameToLayer("blocker");
            int character = LayerMask.NameToLayer("character");
            // The floor needs a layer that exists and still collides with the character layer;
            // otherwise no player would rest on it.
            if (blocker >= 0 && character >= 0 && !Physics.GetIgnoreLayerCollision(blocker, character))
            {
                s_layer = blocker;
                // Only for the log text; the layer is chosen whether or not the camera stops at
                // it.
                string camera = GameCamera.instance != null
                    ? ((GameCamera.instance.m_blockCameraMask.value & (1 << blocker)) != 0 ? "yes" : "no")
                    : "not known yet";
                LayerText = "the game's blocker layer (" + blocker + "): it holds up the local player, and " +
                    "building, hits and the crosshair go through it; the camera stops at it: " + camera;
                Logs.Always("Snowshoes: the floor under snowshoes is on " + LayerText + ".");
            }
            else
            {
                s_layer = -1;
                // The layer does not stop a player here, so a floor on it would not hold anyone.
                LayerText = "none: the game's blocker layer (" + blocker +
                    ") doesn't stop players (character layer " + character + ") in this game";
                Logs.Warn("shoe-layer", "Snowshoes: the game's blocker layer (" + blocker +
                    ") doesn't stop players (character layer " + character +
                    ") in this game version, so snowshoes can't hold anyone on top of the snow; they are plain leg armour.", 1e9f);
            }
            return s_layer;
        }

        private static void Masks()
        {
            if (s_pieceMask != -1) return;
            s_pieceMask = LayerMask.GetMask("piece");
            s_otherMask = LayerMask.GetMask("character", "item", "character_ghost", "vehicle");
        }

        /// <summary>
        /// Creates the floor object on first use and returns false when no usable layer exists, so
        /// Keep gives up without building.
        /// </summary>
        private static bool Make()
        {
            if (Col != null) return true;
            int layer = Layer();
            if (layer < 0) return false;
            s_go = new GameObject(Name) { layer = layer };
            s_mesh = new Mesh { name = Name }; s_mesh.MarkDynamic();
            Col = s_go.AddComponent<MeshCollider>();
            Col.convex = false;
            // The collider starts off and is switched on by Build once there is a mesh with
            // triangles in it.
            Col.enabled = false;
            // The footstep marks under a player come from the touched collider's own material.
            var fs = s_go.AddComponent<FootStepCollider>();
            fs.m_material = FootStep.GroundMaterial.Snow;
            // A new collider has no ignored pairs yet, so the old lists are dropped.
            s_ignoredIds.Clear();
            s_ignored.Clear();
            s_cx = int.MinValue;
            return true;
        }

        private static void CopyMaterial(Heightmap hm)
        {
            // Copies the ground's physics material once: after the first copy, sharedMaterial is
            // no longer null and the call returns early.
            if (Col == null || Col.sharedMaterial != null || hm == null) return;
            var c = hm.GetComponent<Collider>();
            if (c != null && c.sharedMaterial != null) Col.sharedMaterial = c.sharedMaterial;
        }

        internal static void Off()
        {
            if (Col != null && Col.enabled) Col.enabled = false;
            // Resetting the cell makes the next Keep rebuild straight away, however recently the
            // last build ran.
            s_cx = int.MinValue;
            s_any = false;
        }

        /// <summary>
        /// Destroys the floor object and mesh; the next Keep creates them again through Make.
        /// </summary>
        internal static void Forget()
        {
            if (s_go != null) UnityEngine.Object.Destroy(s_go);
            if (s_mesh != null) UnityEngine.Object.Destroy(s_mesh);
            s_go = null;
            s_mesh = null;
            Col = null;
            s_cx = int.MinValue;
            s_any = false;
            s_ignoredIds.Clear();
            s_ignored.Clear();
        }

        /// <summary>Keeps (rebuilding as needed) the floor under a wearer; true while it holds.</summary>
        internal static bool Keep(Player p, float now)
        {
            if (!Make()) return false;
            Vector3 pos = p.transform.position;
            // A rebuild at a new cell is needed on the first call or when ShoeMath says the wearer
            // has moved too far from the current centre.
            bool wrong = s_cx == int.MinValue || ShoeMath.NeedsRecentre(pos.x, pos.z, s_cx, s_cz);
            // A capped floor is shaped from the feet, so it goes stale once the wearer's height
            // moves more than 0.1 m.
            bool rehang = s_capped && Math.Abs(pos.y - s_feet) > 0.1f;
            // Builds are at least 0.1 s apart, and at least 0.5 s apart unless the cap needs
            // rehanging; after a build at 10.0 s, a call at 10.3 s rebuilds only if the wearer's
            // height has moved more than 0.1 m, and one at 10.5 s rebuilds anyway.
            if (!wrong && (now - s_at < 0.1f || (!rehang && now - s_at < 0.5f))) return s_any;
            Build(p, wrong ? ShoeMath.Cell(pos.x) : s_cx, wrong ? ShoeMath.Cell(pos.z) : s_cz, now);
            return s_any;
        }

        /// <summary>
        /// Rebuilds the floor in three passes (sampling, piece check, shaping) and then updates the
        /// collider, the ignored pairs and the timing figures.
        /// </summary>
        private static void Build(Player p, int cx, int cz, float now)
        {
            s_watch.Reset();
            s_watch.Start();
            Masks();
            var me = p.transform.position;
            s_cx = cx; s_cz = cz; s_feet = me.y; s_at = now;

            // 1. What the snow under the wearer is, at 11 by 11 points at metre spacing.
            float low = float.MaxValue, high = float.MinValue;
            Heightmap last = null;
            for (int j = 0; j < ShoeMath.Side; j++)
                for (int i = 0; i < ShoeMath.Side; i++)
                {
                    int idx = ShoeMath.Index(i, j);
                    int gx = cx + i - ShoeMath.Half, gz = cz + j - ShoeMath.Half;
                    Vector3 at = new Vector3(gx, 0f, gz);
                    // The same patch mostly, so the lookup runs once per patch, not once per cell.
                    Heightmap hm = last != null && Inside(last, at) ? last : Heightmap.FindHeightmap(at);
                    // Distant, low-detail heightmaps count as no ground, so those points get no
                    // floor.
                    if (hm != null && hm.IsDistantLod) hm = null;
                    // A failed lookup keeps the previous patch for the next point's Inside test.
                    last = hm ?? last;
                    float y = 0f, depth = 0f;
                    bool ok = hm != null && hm.GetWorldHeight(at, out y);
                    // Snow depth is read only in the DeepNorth biome; elsewhere depth stays 0.
                    if (ok && hm.GetBiome(at, 0.02f, false) == Heightmap.Biome.DeepNorth)
                        depth = SnowMath.HeightOfG(hm.GetCultivationMask(at));
                    s_ok[idx] = ok; s_blocked[idx] = false; s_ground[idx] = y; s_depth[idx] = depth;
                    if (!ok) continue;
                    if (y < low) low = y;
                    if (y + depth > high) high = y + depth;
                }
            // Points that found no heightmap keep ok false, so this runs only when some patch was
            // found.
            if (last != null) CopyMaterial(last);

            // 2. A point with a piece in its snow column. Skipped where no piece is near,
            // which is how the open snow stays cheap.
            BlockedNow = 0;
            // False when no point had height (low and high keep their start values) or the range
            // is flat, as on bare level ground.
            if (high > low)
            {
                Vector3 boxAt = new Vector3(cx, (low + high) * 0.5f, cz);
                // Half extents: the box spans the grid across and reaches 0.6 m past low and high;
                // for low 10 and high 14 it covers heights 9.4 to 14.6.
                Vector3 boxSize = new Vector3(ShoeMath.Side * 0.5f, (high - low) * 0.5f + 0.6f, ShoeMath.Side * 0.5f);
                if (Physics.OverlapBoxNonAlloc(boxAt, boxSize, s_hits,
                    Quaternion.identity, s_pieceMask, QueryTriggerInteraction.Ignore) > 0)
                    for (int idx = 0; idx < N; idx++)
                    {
                        // Points with no snow have nothing to block, so they get no raycast.
                        if (!s_ok[idx] || s_depth[idx] <= 0f) continue;
                        int i = idx % ShoeMath.Side, j = idx / ShoeMath.Side;
                        // With 3 m of snow, the ray starts 3.5 m above the ground and runs 3.7 m,
                        // ending 0.2 m below the ground.
                        float y = s_ground[idx] + s_depth[idx] + 0.5f;
                        if (!Physics.Raycast(new Vector3(cx + i - ShoeMath.Half, y, cz + j - ShoeMath.Half),
                            Vector3.down, y - s_ground[idx] + 0.2f,
                            s_pieceMask, QueryTriggerInteraction.Ignore))
                            continue;
                        s_blocked[idx] = true;
                        BlockedNow++;
                    }
            }

            // 3. The fit to your feet: the measure is by how far the snow is across the ground,
            // not how far it is under the wearer.
            s_capped = false;
            for (int idx = 0; idx < N; idx++)
            {
                int i = idx % ShoeMath.Side, j = idx / ShoeMath.Side;
                float x = cx + i - ShoeMath.Half, z = cz + j - ShoeMath.Half;
                float across = Mathf.Sqrt((x - me.x) * (x - me.x) + (z - me.z) * (z - me.z));
                // Distance is measured across the ground only, so a point straight below the feet
                // counts as distance 0 however deep the snow is.
                float support = s_ok[idx] && !s_blocked[idx]
                    ? ShoeMath.Support(s_depth[idx], s_ground[idx], me.y, across)
                    : 0f;
                // Only usable points can set the cap flag.
                if (ShoeMath.Capped(s_depth[idx], support) && s_ok[idx] && !s_blocked[idx]) s_capped = true;
                s_support[idx] = support;
                // Every point gets a vertex, used or not; unused ones are simply left out of the
                // triangles.
                s_verts[idx] = new Vector3(x, ShoeMath.Height(s_ground[idx], support), z);
            }
            s_tris.Clear();
            for (int j = 0; j < 10; j++)
                for (int i = 0; i < 10; i++)
                {
                    // The four corners of one grid square; each square gives at most two
                    // triangles, chosen from which corners are usable.
                    int a = ShoeMath.Index(i, j), b = ShoeMath.Index(i, j + 1);
                    int c = ShoeMath.Index(i + 1, j), d = ShoeMath.Index(i + 1, j + 1);
                    bool ua = s_ok[a] && !s_blocked[a];
                    bool ub = s_ok[b] && !s_blocked[b];
                    bool uc = s_ok[c] && !s_blocked[c];
                    bool ud = s_ok[d] && !s_blocked[d];
                    // A surface wound so a player standing on it gets a floor, not a ceiling.
                    ShoeMath.Quad(i, j, s_tris,
                        ShoeMath.Triangle(ua, ub, uc, s_support[a], s_support[b], s_support[c]),
                        ShoeMath.Triangle(uc, ub, ud, s_support[c], s_support[b], s_support[d]));
                }

            // The counters below count every build, whether or not the collider gets a new mesh.
            Triangles = s_tris.Count / 3;
            s_any = Triangles > 0;
            MinBuilds++; Builds++;
            if (BlockedNow > 0) MinBlocked++;
            if (s_capped) MinCapped++;

            // With no triangles the collider is switched off and the stored triangles cleared, so
            // the next mesh is always taken as changed.
            if (!s_any)
            {
                if (Col.enabled) Col.enabled = false;
                s_builtTris.Clear();
            }
            else if (Changed())
            {
                s_mesh.Clear();
                s_mesh.vertices = s_verts;
                s_mesh.SetTriangles(s_tris, 0);
                s_mesh.RecalculateBounds();
                // Setting the mesh to null first makes the reassigned Mesh object count as a new
                // mesh, so the collider is built from the new data.
                Col.sharedMesh = null;
                Col.sharedMesh = s_mesh;
                if (!Col.enabled) Col.enabled = true;
                // Remembers what was handed over, for the next Changed test.
                Array.Copy(s_verts, s_built, N);
                s_builtTris.Clear();
                s_builtTris.AddRange(s_tris);
                MinCooks++; Cooks++;
                // Colliders already paired are paired again after the new mesh, then new ones
                // nearby are added.
                IgnoreOthers(p, (low + high) * 0.5f, high - low, true);
            }
            else
            {
                if (!Col.enabled) Col.enabled = true;
                // Unchanged mesh: only colliders that have come near since the last build are
                // paired.
                IgnoreOthers(p, (low + high) * 0.5f, high - low, false);
            }

            s_watch.Stop();
            // MinMs sums the build times and MinMostMs keeps the slowest one.
            double ms = s_watch.Elapsed.TotalMilliseconds;
            MinMs += ms;
            if (ms > MinMostMs) MinMostMs = ms;
            LastBuild = "floor round (" + cx + ", " + cz + "): " + Triangles + " triangles" +
                (BlockedNow > 0 ? ", " + BlockedNow + " points with a piece or solid snow in them" : "") +
                (s_capped ? ", snow cut back to a 45-degree climb from your feet" : "") +
                ", " + Snow.F((float)ms, "0.00") + " ms";
        }

        /// <summary>
        /// Tests whether a point lies in the heightmap's square, taking its width times scale as
        /// the side.
        /// </summary>
        private static bool Inside(Heightmap hm, Vector3 v)
        {
            Vector3 p = hm.transform.position;
            float half = hm.m_width * hm.m_scale * 0.5f;
            return Math.Abs(v.x - p.x) <= half && Math.Abs(v.z - p.z) <= half;
        }

        /// <summary>The floor's own mesh is vertex-compared with what was built last, so a frame
        /// that changes nothing is not cooked.</summary>
        private static bool Changed()
        {
            // A collider that is off or has no mesh always takes the new mesh, as does any change
            // in triangle count.
            if (!Col.enabled || Col.sharedMesh == null || s_builtTris.Count != s_tris.Count) return true;
            for (int k = 0; k < s_tris.Count; k++) if (s_tris[k] != s_builtTris[k]) return true;
            for (int k = 0; k < N; k++)
                if (Math.Abs(s_verts[k].y - s_built[k].y) > 0.01f || s_verts[k].x != s_built[k].x || s_verts[k].z != s_built[k].z)
                    return true;
            return false;
        }

        private static void IgnoreAgain()
        {
            for (int i = s_ignored.Count - 1; i >= 0; i--)
            {
                var c = s_ignored[i];
                // A destroyed collider compares equal to null and is dropped from the list.
                if (c == null) { s_ignored.RemoveAt(i); continue; }
                Physics.IgnoreCollision(Col, c, true);
            }
            // Past 256 entries both lists are emptied, and colliders still nearby are paired again
            // by the next IgnoreOthers.
            if (s_ignored.Count > 256) { s_ignored.Clear(); s_ignoredIds.Clear(); }
        }

        /// <summary>
        /// Makes the floor ignore other characters, items and vehicles near it, so only the wearer
        /// stands on it.
        /// </summary>
        private static void IgnoreOthers(Player p, float midY, float height, bool cooked)
        {
            // After a re-cook the ignored pairs are set again.
            if (cooked) IgnoreAgain();
            Vector3 boxAt = new Vector3(s_cx, midY, s_cz);
            // Half extents: a 14 m square around the floor's centre, reaching 3 m above and below
            // the snow's height range.
            Vector3 boxSize = new Vector3(7f, height * 0.5f + 3f, 7f);
            int n = Physics.OverlapBoxNonAlloc(boxAt, boxSize, s_hits,
                Quaternion.identity, s_otherMask, QueryTriggerInteraction.Ignore);
            Transform mine = p.transform.root;
            for (int i = 0; i < n; i++)
            {
                var c = s_hits[i];
                // Anything under the wearer's own root transform is skipped, so the wearer still
                // stands on the floor.
                if (c == null || c.isTrigger || c.transform.root == mine) continue;
                // Add returns false for an id already in the set, so no pair is set twice.
                if (!s_ignoredIds.Add(c.GetInstanceID())) continue;
                Physics.IgnoreCollision(Col, c, true);
                s_ignored.Add(c);
            }
        }

        /// <summary>Switches the floor off around the creatures' navmesh tile builds when that
        /// navmesh is built from the blocker layer too, so the floor never goes into it.</summary>
        [HarmonyPatch(typeof(Pathfinding), "BuildTile")]
        [HarmonyPrefix]
        private static void BeforeNavTile(Pathfinding __instance)
        {
            // Cleared first so a build that leaves the floor alone is not followed by a switch-on.
            s_navHidden = false;
            if (Col == null || !Col.enabled || s_layer < 0) return;
            // Worked out once, from the first navmesh seen, by testing whether its layer mask
            // holds the floor's layer.
            if (s_navOn < 0)
            {
                s_navOn = (__instance.m_layers.value & (1 << s_layer)) != 0 ? 1 : 0;
                Logs.Always("Snowshoes: creatures' navmesh is " +
                    (s_navOn == 1 ? "built from the blocker layer too, so the floor is switched off while a piece of it is built"
                                  : "not built from the blocker layer, so the floor never ends up in it") + ".");
            }
            // A navmesh that does not use the floor's layer cannot pick the floor up, so the floor
            // stays on.
            if (s_navOn == 0) return;
            Col.enabled = false;
            s_navHidden = true;
            NavHides++;
        }

        [HarmonyPatch(typeof(Pathfinding), "BuildTile")]
        [HarmonyFinalizer]
        private static void AfterNavTile()
        {
            if (!s_navHidden) return;
            s_navHidden = false;
            if (Col == null) return;
            Col.enabled = true;
            // The pairs are set again after switching back on, as after a re-cook.
            IgnoreAgain();
        }
    }
}
