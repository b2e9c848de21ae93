/*
 * Keeps the game's third-person camera above deep snow and out of solid snow without the sudden
 * zooms the game's own snow check causes. A Harmony transpiler swaps the sphere casts and ray in
 * GameCamera.RayTestPoint for wrappers that, while the setting is on, ignore hits on solid snow
 * chunks and the snowshoe floor. A postfix on the same method follows the game's snow-distance
 * easing for the log and cancels it. A postfix on UpdateCamera then samples deep snow along the
 * eye-to-camera line, eases a distance and a lift through the shared s_state, and moves the
 * camera. Place acts only in a frame where RayTestPoint already ran, which it checks through
 * s_rayFrame. Per-frame and per-minute counters feed Report and Tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SnowDay
{
    /// <summary>
    /// All state is static; s_state is the single easing state, shared by Place, Skip, the off
    /// branch of AfterCamera and the setting-change handler.
    /// </summary>
    internal static class SnowCamera
    {
        internal const string Section = "9 - Look and logs";
        internal const string Key = "Smooth camera in snow";

        internal static ConfigEntry<bool> Smooth;
        /// <summary>
        /// False until Bind has run, so before that every wrapper and postfix behaves exactly like
        /// the game's code.
        /// </summary>
        internal static bool On { get { return Smooth != null && Smooth.Value; } }
        /// <summary>
        /// Scratch buffers that CameraMath.Gaps fills each frame and FrameDistance and FrameLift
        /// read; only the first "samples" entries are valid in a frame, and reusing the arrays
        /// avoids a per-frame allocation.
        /// </summary>
        private static readonly float[] s_dist = new float[CameraMath.MaxSamples];
        private static readonly float[] s_gap = new float[CameraMath.MaxSamples];
        /// <summary>
        /// Holds the eased distance and lift across frames, along with the plan and reversal counts
        /// that the logs quote.
        /// </summary>
        private static readonly CameraMath.State s_state = new CameraMath.State();

        internal static void Bind(ConfigFile cfg)
        {
            Smooth = cfg.Bind(Section, Key, true, SnowDayPlugin.Mine("Keeps the camera above deep snow and out of solid snow smoothly. The game itself only tests a few points between your eyes and the camera against the Deep North's snow, and switches its own snow check on and off from frame to frame, so near snow the camera zooms rapidly in and out and can end up under the snow. On: snow (deep snow, solid snow and the snowshoes' floor) never stops the camera with a jump; instead the camera is lifted a little above the snow, and brought closer only as far as needed, easing in quickly and back out slowly. The ground, rocks, trees, building pieces and snow blocks stop it exactly as in the game, and the snow right in front of the camera isn't cut away. Off: the game's own camera, as in 1.4.1 (with Keep camera out of snow for solid snow). Only the camera."));
            // Clearing the easing on a change stops a distance or lift left over from the old mode
            // from carrying into the new one.
            Smooth.SettingChanged += delegate
            {
                s_state.Reset();
                Logs.Always("Camera in snow: " + Key + " was changed in game; now " + ModeText() + ".");
            };
        }

        // Patches the game's camera and logs whether the game's casts were swapped as expected.
        internal static void Apply(Harmony h)
        {
            // PatchAll runs the transpiler, which sets s_swapSphere and s_swapRay, so the counts
            // read just below describe this patching.
            h.PatchAll(typeof(SnowCamera));
            // RayTestPoint is expected to call the sphere cast three times and the ray once; any
            // other count means the game's method differs and draws a warning.
            bool each = s_swapSphere == 3 && s_swapRay == 1;
            string left = "the game's camera check (GameCamera.RayTestPoint): " + s_swapSphere + " of its sphere casts and " + s_swapRay
                + " ray swapped for SnowDay's (the same casts, leaving out solid snow and the snowshoe floor while " + Key + " is on)";
            if (each) { Logs.Always("Camera in snow: " + ModeText() + "; " + left + "."); return; }
            Logs.Warn("cam-snow-swap", "Camera in snow: " + left + "; the game's code isn't as expected (3 sphere casts and 1 ray), so "
                + (s_swapSphere + s_swapRay == 0
                    ? "solid snow and the snowshoe floor still stop the camera as in 1.4.1"
                    : "only those swapped leave snow out")
                + "; the rest of " + Key + " works as described.", 1e9f);
        }

        internal static string ModeText()
        {
            // Built from the CameraMath constants, so the text always quotes the values the easing
            // actually uses.
            return On
                ? "on (each player's own): the game's own Deep North snow check is left out and snow never stops the camera " +
                  "with a jump; the camera is kept " + Snow.M(CameraMath.Clearance) + " above the drawn deep snow and out of solid snow by lifting it (up to " + Snow.M(CameraMath.LiftCap) +
                  ") and only then bringing it closer, eased (in " + Snow.F(CameraMath.InSpeed, "0") + " m/s, back " + Snow.F(CameraMath.OutSpeed, "0") + " m/s after " + Snow.F(CameraMath.Hold, "0.0") + " s); " +
                  "the ground, rocks, trees and building pieces stop it as in the game"
                : "off: the game's own camera, as in 1.4.1 (its Deep North snow check; solid snow stops it like the ground" +
                  (SolidSnow.CameraOutOfSnow != null && SolidSnow.CameraOutOfSnow.Value ? ", and Keep camera out of snow moves it out of solid snow" : "") + ")";
        }

        internal static IEnumerable<string> Status()
        {
            // The first line is a short summary and the second gives the detail, with counts for
            // the whole session.
            yield return "camera in snow " + (On ? "smooth" : "as in the game");
            yield return "Camera in snow: " + ModeText() + "; this session it acted in " + s_totalActed
                + " frames, the game's own snow check fired in " + s_totalFired + " frames" + (On ? " (left out)" : "")
                + ", snow left out of the camera's casts " + s_totalSkipped + " times.";
        }

        // Swaps the game's sphere casts and ray in RayTestPoint for SnowDay's own, which leave snow out while the
        // setting is on and otherwise do exactly what the game's calls do.
        [HarmonyPatch(typeof(GameCamera), "RayTestPoint",
            new Type[] { typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(float), typeof(float) },
            new ArgumentType[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> CastsLeaveSnowOut(IEnumerable<CodeInstruction> code)
        {
            // The replacements are looked up by name; if either is missing, that kind of call is
            // left alone and Apply reports the shortfall.
            MethodInfo mySphere = AccessTools.Method(typeof(SnowCamera), nameof(CameraSphereCast));
            MethodInfo myRay = AccessTools.Method(typeof(SnowCamera), nameof(CameraRaycast));
            // The counts are reset so that each run of the transpiler counts only its own swaps.
            s_swapSphere = s_swapRay = 0;
            foreach (CodeInstruction c in code)
            {
                // Calls matches the exact overload resolved in s_sphereCast or s_raycast. The
                // wrappers are static and take the same parameters in the same order, so a plain
                // Call leaves the evaluation stack unchanged.
                if (s_sphereCast != null && mySphere != null && c.Calls(s_sphereCast)) { c.opcode = OpCodes.Call; c.operand = mySphere; s_swapSphere++; }
                else if (s_raycast != null && myRay != null && c.Calls(s_raycast)) { c.opcode = OpCodes.Call; c.operand = myRay; s_swapRay++; }
                yield return c;
            }
        }

        // The game's two hard-stop casts, minus SolidSnow and the shoes' floor while the camera is smooth.
        internal static bool CameraSphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            // With the setting off, or with a mask that can't reach snow, the game's own cast runs
            // unchanged.
            if (!On || !SnowToSkip(layerMask)) { return Physics.SphereCast(origin, radius, direction, out hitInfo, maxDistance, layerMask); }
            // The non-allocating cast returns every hit, unsorted, into the shared 64-slot buffer.
            int n = Physics.SphereCastNonAlloc(origin, radius, direction, s_hits, maxDistance, layerMask);
            // A full buffer may have dropped the nearest non-snow hit, so the game's own cast is
            // used instead and counted as an overflow; snow can still stop the camera in that
            // frame.
            if (n >= s_hits.Length) { s_minOverflow++; return Physics.SphereCast(origin, radius, direction, out hitInfo, maxDistance, layerMask); }
            return Nearest(n, true, origin, out hitInfo);
        }

        internal static bool CameraRaycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            if (!On || !SnowToSkip(layerMask)) { return Physics.Raycast(origin, direction, out hitInfo, maxDistance, layerMask); }
            int n = Physics.RaycastNonAlloc(origin, direction, s_hits, maxDistance, layerMask);
            if (n >= s_hits.Length) { s_minOverflow++; return Physics.Raycast(origin, direction, out hitInfo, maxDistance, layerMask); }
            return Nearest(n, false, origin, out hitInfo);
        }

        // A cast needs sorting only when it can hit solid snow or the snowshoe floor's collider.
        private static bool SnowToSkip(int layerMask)
        {
            // Example: with SnowLayer 10 the mask must have bit 1024 set; the layer is only
            // relevant once at least one chunk exists.
            if (SolidSnow.Chunks.Count > 0 && SolidSnow.SnowLayer >= 0 && (layerMask & (1 << SolidSnow.SnowLayer)) != 0) { return true; }
            MeshCollider floor = ShoeFloor.Col;
            // A missing or disabled floor collider can't be hit, so it needs no filtering.
            return floor != null && floor.enabled && (layerMask & (1 << floor.gameObject.layer)) != 0;
        }

        // Of a cast's hits, the nearest that is neither solid snow nor the snowshoe floor (a sphere's hits that
        // begin inside a collider are skipped).
        private static bool Nearest(int n, bool sphere, Vector3 origin, out RaycastHit hit)
        {
            // The hits aren't sorted, so the loop keeps the index of the smallest distance among
            // those that are kept.
            int best = -1;
            for (int i = 0; i < n; i++)
            {
                Collider c = s_hits[i].collider;
                // Unity reports a sphere that starts inside a collider as distance 0 at point
                // zero; such hits are dropped, so a collider the sphere already overlaps doesn't
                // stop the camera.
                if (c == null || (sphere && s_hits[i].distance <= 0f && s_hits[i].point == Vector3.zero)) { continue; }
                if (IsSnow(c, s_hits[i].distance, s_hits[i].point)) { continue; }
                if (best < 0 || s_hits[i].distance < s_hits[best].distance) { best = i; }
            }
            // With nothing left, it returns an empty hit and false, matching a missed Physics
            // cast.
            hit = best < 0 ? new RaycastHit() : s_hits[best];
            return best >= 0;
        }

        // Whether a hit is snow; the nearest solid snow and snowshoe floor hit of each frame are noted for the log.
        private static float s_skipChunk = float.PositiveInfinity, s_skipFloor = float.PositiveInfinity;
        /// <summary>
        /// The frame in which s_skipChunk and s_skipFloor were last reset; Report checks it so it
        /// never logs stale values.
        /// </summary>
        private static int s_skipFrame = -1;
        private static Vector3 s_skipChunkAt;
        private static bool IsSnow(Collider c, float distance, Vector3 point)
        {
            int frame = Time.frameCount;
            // The first snow hit in each frame clears the previous frame's nearest distances.
            if (s_skipFrame != frame) { s_skipFrame = frame; s_skipChunk = s_skipFloor = float.PositiveInfinity; }
            // The floor is matched by reference to ShoeFloor.Col.
            if (c == ShoeFloor.Col) { s_skipFloor = Math.Min(s_skipFloor, distance); return true; }
            // Solid snow shares its layer with building pieces, so only colliders that carry a
            // SnowChunk count as snow; other pieces on that layer still stop the camera.
            if (SolidSnow.SnowLayer >= 0 && c.gameObject.layer == SolidSnow.SnowLayer
                    && c.GetComponent<SnowChunk>() != null) { if (distance < s_skipChunk) { s_skipChunk = distance; s_skipChunkAt = point; } return true; }
            return false;
        }

        // Runs at priority zero, after the other postfixes of the game's check: follows what the game's own snow
        // check would have done (for the log), and while on leaves it out, so only the hard stops place the camera.
        [HarmonyPatch(typeof(GameCamera), "RayTestPoint",
            new Type[] { typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(float), typeof(float) },
            new ArgumentType[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void AfterRayTest(GameCamera __instance, float maxDist, ref float distance, ref bool __result, ref float ___m_snowDistTarget, ref float ___m_snowDist)
        {
            // Marks that the patched check ran this frame, which Place requires before it moves
            // the camera.
            s_rayFrame = Time.frameCount;
            // The game's snow check has fired when its target is nonzero.
            bool fire = ___m_snowDistTarget != 0f;
            float inertia = __instance != null ? __instance.m_snowAvoidanceInertia : 0.1f;
            // s_shadow copies the game's easing: each fired frame moves it by the inertia fraction
            // toward the target. Example: shadow 4, target 2, inertia 0.1 gives 3.8.
            if (fire) { s_shadow += (___m_snowDistTarget - s_shadow) * inertia; s_minFired++; s_totalFired++; }
            float would = fire ? s_shadow : distance;
            // A jump is the change in where the game would put the camera between the frame before
            // and the frame in which its check switched on or off.
            if (fire != s_gameFired) { s_minToggles++; s_minJump = Math.Max(s_minJump, Math.Abs(would - s_gameWould)); }
            s_gameFired = fire;
            s_gameWould = would;
            // With the setting off, or when the check didn't fire, the game's values are left
            // exactly as they were.
            if (!On || !fire) { return; }
            // Zeroing the target and setting the snow distance to the hard-stop distance leaves
            // the game's own easing nothing to pull toward. The result then depends only on
            // whether the hard stop is closer than maxDist. Because this postfix runs last, these
            // values are final.
            ___m_snowDistTarget = 0f;
            ___m_snowDist = distance;
            __result = distance < maxDist;
        }

        /// <summary>
        /// s_worldLogged makes WorldOnce log once; s_gameFired and s_gameWould hold the previous
        /// frame's snow-check state for the toggle count.
        /// </summary>
        private static bool s_worldLogged, s_gameFired;
        private static float s_shadow, s_gameWould;

        // ---- the camera's placement, after the game's own code ----------------------------------------------------

        // The game's own casts in RayTestPoint, and how many of each were swapped for SnowDay's.
        private static readonly MethodInfo s_sphereCast = AccessTools.Method(typeof(Physics), "SphereCast",
            new[] { typeof(Vector3), typeof(float), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) });
        /// <summary>
        /// Each is resolved by its exact parameter types; a null leaves that cast unswapped.
        /// </summary>
        private static readonly MethodInfo s_raycast = AccessTools.Method(typeof(Physics), "Raycast",
            new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) });
        private static int s_swapSphere, s_swapRay;

        /// <summary>
        /// Shared by both wrappers and SolidAt. A cast that fills all 64 slots is treated as an
        /// overflow.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[64];
        /// <summary>
        /// Per-frame cache of ground height (x) and snow depth (y) at whole-meter corners, keyed as
        /// in Corner; Place clears it every frame.
        /// </summary>
        private static readonly Dictionary<long, Vector2> s_corners = new Dictionary<long, Vector2>();
        // Ground and deep snow at whole-meter corners, kept for one frame.
        private static Heightmap s_lastHm;
        /// <summary>
        /// The bit of the "blocker" layer, or 0 when that layer doesn't exist; Masks sets it.
        /// </summary>
        private static int s_blockerBit;
        /// <summary>
        /// The delegates are created once, so passing them to CameraMath each frame allocates
        /// nothing.
        /// </summary>
        private static readonly Func<int, int, float> s_groundFn = CornerGround, s_depthFn = CornerDepth;

        // The frame the game's camera check last ran, and the layer masks of SnowDay's own casts.
        private static int s_rayFrame = -1, s_pieceMask = -1, s_roomMask = -1;

        // After the game has placed the camera; while off, only what is left of SnowDay's own easing is cleared.
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyPostfix, HarmonyPriority(Priority.Low)]
        private static void AfterCamera(GameCamera __instance, Camera ___m_camera, bool ___m_freeFly)
        {
            if (!On)
            {
                // Easing is cleared only if some is still under way, so idle frames cost nothing.
                if (s_state.Dist.Active || s_state.Lift.Value > 0f) { s_state.Reset(); }
                return;
            }
            // Any exception clears the easing, so the next frame starts from the game's placement.
            try { Place(__instance, ___m_camera, ___m_freeFly); }
            catch (Exception e)
            {
                s_state.Reset();
                Logs.Warn("cam-snow-fail", "Camera in snow: failed (the camera is as the game put it): " + e.GetType().Name + ": " + e.Message, 60f);
            }
        }

        // Brings the camera closer and lifts it, eased, so it stays above deep snow and out of solid snow.
        private static readonly Stopwatch s_watch = new Stopwatch();
        private static void Place(GameCamera cam, Camera camera, bool freeFly)
        {
            Player p = Player.m_localPlayer;
            // The camera is adjusted only in a frame where the patched RayTestPoint ran, so the
            // transform holds this frame's hard-stop distance; free-fly, a missing player and
            // missing eyes are skipped.
            if (cam == null | freeFly || p == null || p.m_eye == null || s_rayFrame != Time.frameCount) { Skip(); return; }
            WorldOnce(cam);
            s_watch.Reset();
            s_watch.Start();
            // Clamping the step to 0.25 s keeps a hitch from advancing the easing by more than a
            // quarter second.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.25f);
            Transform t = cam.transform;
            Vector3 eye = p.m_eye.position, at = t.position, to = at - eye;
            float game = to.magnitude;
            // Below 1 m there is no line worth sampling; this also keeps the division below away
            // from zero.
            if (game < 1f) { Skip(); return; }
            Vector3 dir = to / game;

            // Deep snow exists only over the Deep North.
            bool near = WorldGenerator.IsDeepnorth(eye.x, eye.z) || WorldGenerator.IsDeepnorth(at.x, at.z);
            // ...and on loaded Deep North terrain just outside its border, far enough north.
            if (!near && (DeepNorthTerrain(eye) || DeepNorthTerrain(at))) { near = true; s_minEdge++; }
            bool solid = SolidSnow.Chunks.Count > 0;
            // Easing still under way keeps the placement running after leaving snow, so the camera
            // eases back out instead of snapping.
            if (!near && !solid && !s_state.Dist.Active && s_state.Lift.Value <= 0f) { Skip(); return; }
            s_minFrames++;

            // worst stays negative infinity when nothing is sampled, and then Room is cast only if
            // a lift is left over.
            float worst = float.NegativeInfinity, worstAt = 0f;
            int samples = 0;
            bool buried = false;
            s_corners.Clear();
            s_lastHm = null;
            float dummy;

            if (near)
            {
                float ctop = CameraMath.TopAt(eye.x, eye.z, s_groundFn, s_depthFn, out dummy);
                // TopAt gives NaN where no terrain is loaded, and that never counts as buried; the
                // 0.25 m margin keeps eyes level with the snow's top from counting.
                buried = !float.IsNaN(ctop) && eye.y < ctop - 0.25f;
                // When buried, samples stays 0, so FrameDistance and FrameLift see no deep snow
                // and ease back toward the game's distance.
                if (buried)
                {
                    // The eyes are under the drawn snow: nothing to keep clear, the camera eases back to the game's.
                    s_minBuried++;
                    if (Logs.Due("cam-snow-buried", 30f)) { Logs.Info("cam-snow-buried", "Camera in snow: your eyes are " + Snow.M(ctop - eye.y) + " under the drawn snow's top at "
                            + Snow.Pos(eye) + " (snow deeper than you are tall, or underground), so there is nothing to keep clear: the camera eases back to where the game puts it.", 30f); }
                }
                else { samples = CameraMath.Gaps(eye.x, eye.y, eye.z, dir.x, dir.y, dir.z, game, s_groundFn, s_depthFn, s_dist, s_gap, out worst, out worstAt); }
            }

            // Infinity means that solid snow puts no limit on the distance.
            float solidAt = solid && !buried ? SolidAt(cam, eye, dir, game) : float.PositiveInfinity;
            bool had = s_state.Dist.Active;
            float want = CameraMath.FrameDistance(s_state, s_dist, s_gap, samples, game, solidAt, dt);
            // A start is the frame in which the distance limit becomes active; its jump is how far
            // inside the game's distance that first frame put the camera.
            if (!had && s_state.Dist.Active) { s_minStarts++; s_minStartJump = Math.Max(s_minStartJump, game - want); }
            Vector3 P = eye + dir * want;

            // The lift, where deep snow asked for one (or one is left over and must still go down).
            float room = worst > 0f || s_state.Lift.Value > 0f ? Room(cam, P) : float.PositiveInfinity;
            float up = CameraMath.FrameLift(s_state, s_dist, s_gap, samples, want, room, dt);

            // A 1 mm tolerance: example, game 6 m and want 5.9995 m doesn't count as acting, so
            // the game's placement stands untouched.
            bool acted = want < game - 0.001f || up > 0.001f;
            Vector3 C = acted ? P + Vector3.up * up : at;
            if (acted) { t.position = C; }

            // Close to snow the near clipping plane is made as small as the game allows, so the snow right in front
            // of the camera isn't cut away.
            float gy = near ? CameraMath.TopAt(C.x, C.z, s_groundFn, s_depthFn, out dummy) : float.NaN;
            // Tight within 1 m above the snow's top at the camera, or when solid snow lies within
            // 1 m past the chosen distance. Example: solidAt 4.5 and want 4 gives tight.
            bool tight = (!float.IsNaN(gy) && C.y - gy < 1f) || solidAt - want < 1f;
            // The near plane is only ever lowered to the game's minimum, never raised.
            if (tight && camera != null && camera.nearClipPlane > cam.m_nearClipPlaneMin) { camera.nearClipPlane = cam.m_nearClipPlaneMin; }
            if (tight) { s_minNear++; }

            s_watch.Stop();
            // Summed here and divided by frames in Tick to give the average cost a frame.
            s_minMs += s_watch.Elapsed.TotalMilliseconds;
            if (acted) { s_minActed++; s_totalActed++; s_minZoom = Math.Max(s_minZoom, game - want); s_minLift = Math.Max(s_minLift, up); s_minClosest = Math.Min(s_minClosest, want); }
            // Counts frames in which the eased camera is still under the snow's top, which happens
            // while the easing catches up.
            if (!float.IsNaN(gy) && C.y < gy) { s_minUnder++; s_minUnderMost = Math.Max(s_minUnderMost, gy - C.y); }
            Report(eye, at, game, want, up, worst, worstAt, solidAt, room, acted);
        }

        // Nothing to do this frame: any easing still going on is cleared.
        private static void Skip()
        {
            // When nothing is under way, only LastDist is set to infinity.
            if (s_state.Dist.Active || s_state.Lift.Value > 0f) { s_state.Reset(); }
            else { s_state.LastDist = float.PositiveInfinity; }
        }

        // ---- the pieces of the look -----------------------------------------------------------------------------

        // Whether that point, far enough north, is on loaded (not distant) terrain that holds the Deep North.
        private static bool DeepNorthTerrain(Vector3 v)
        {
            // The point is measured from a centre 4000 m south of the world origin; squared
            // distances avoid a square root, and points inside the circle never count.
            float x = v.x, z = v.z + 4000f;
            if (x * x + z * z < 1.3689e8f) { return false; }
            Heightmap hm = Heightmap.FindHeightmap(v);
            // Distant LOD heightmaps are excluded.
            return hm != null && !hm.IsDistantLod && hm.HaveBiome(Heightmap.Biome.DeepNorth);
        }

        // How far along the line from the eyes solid snow begins: the nearest snow chunk the camera's sphere meets,
        // or the first point dense enough to be solid, kept a little short of it.
        private static float SolidAt(GameCamera cam, Vector3 eye, Vector3 dir, float game)
        {
            // Masks must run first, because s_pieceMask is used just below.
            Masks(cam);
            float nearest = float.PositiveInfinity;
            // A sphere of the game's camera width, on the piece layer only and ignoring triggers,
            // cast out to the game's distance.
            int n = Physics.SphereCastNonAlloc(eye, cam.m_raycastWidth, dir, s_hits, game, s_pieceMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n && i < s_hits.Length; i++)
            {
                Collider c = s_hits[i].collider;
                // As in Nearest, hits that start inside a collider are skipped.
                if (c == null || (s_hits[i].distance <= 0f && s_hits[i].point == Vector3.zero)) { continue; }
                if (c.GetComponent<SnowChunk>() != null) { nearest = Math.Min(nearest, s_hits[i].distance); }
            }
            // Marching stops at the game's distance or at the nearest chunk, in 0.25 m steps
            // starting at 0.3 m.
            for (float d = 0.3f; d <= game && d < nearest; d += 0.25f)
            {
                // The first dense sample sets the limit 0.4 m short of it, but never under 0.3 m.
                // Example: d = 1.05 gives 0.65, and d = 0.55 gives 0.3.
                if (SolidSnow.DensityAt(eye + dir * d) >= 107.5f) { nearest = Math.Min(nearest, Math.Max(0.3f, d - 0.4f)); break; }
            }
            return nearest;
        }

        // The room above a point, up to 1.5 m, against what stops the camera and building pieces (blockers left
        // out); infinity when it is clear.
        private static float Room(GameCamera cam, Vector3 low)
        {
            Masks(cam);
            // The room is the hit distance less a 0.1 m margin, never negative. Example: a hit at
            // 0.8 m gives 0.7 m.
            return Physics.SphereCast(low, 0.2f, Vector3.up, out RaycastHit h, 1.5f, s_roomMask, QueryTriggerInteraction.Ignore)
                ? Math.Max(0f, h.distance - 0.1f) : float.PositiveInfinity;
        }
        private static void Masks(GameCamera cam)
        {
            // Computed once, on the first call, from the first camera passed in.
            if (s_roomMask != -1) { return; }
            s_pieceMask = LayerMask.GetMask("piece");
            int blocker = LayerMask.NameToLayer("blocker");
            s_blockerBit = blocker >= 0 ? 1 << blocker : 0;
            // What stops the camera plus building pieces, minus the blocker layer that holds the
            // snowshoe floor.
            s_roomMask = (cam.m_blockCameraMask.value | s_pieceMask) & ~s_blockerBit;
        }

        // Ground height and deep snow depth at a whole-meter corner, from the loaded heightmap (no ground where none
        // is loaded), kept for the frame.
        private static float CornerGround(int ix, int iz) { return Corner(ix, iz).x; }
        private static float CornerDepth(int ix, int iz) { return Corner(ix, iz).y; }
        /// <summary>
        /// Cached for the frame, so the many samples along the line share corner lookups.
        /// </summary>
        private static Vector2 Corner(int ix, int iz)
        {
            // ix fills the high 32 bits and iz the low 32 as unsigned. Example: ix 3 and iz -1
            // give 3<<32 ^ 0xFFFFFFFF, so negative z doesn't spill into x.
            long key = ((long)ix << 32) ^ (uint)iz;
            if (s_corners.TryGetValue(key, out Vector2 v)) { return v; }
            Vector3 at = new Vector3(ix, 0f, iz);
            // The last heightmap is reused when the corner lies inside it, which saves a search
            // for most neighbouring corners.
            Heightmap hm = s_lastHm != null && Inside(s_lastHm, at) ? s_lastHm : Heightmap.FindHeightmap(at);
            // With no loaded heightmap, the ground is NaN and the depth 0.
            if (hm != null && hm.IsDistantLod) { hm = null; }
            if (hm != null) { s_lastHm = hm; }
            float ground = float.NaN, depth = 0f;
            if (hm != null && hm.GetWorldHeight(at, out float height))
            {
                ground = height;
                // Depth is read only where the biome is the Deep North, from the cultivation mask
                // through SnowMath.HeightOfG.
                if (hm.GetBiome(at, 0.02f, false) == Heightmap.Biome.DeepNorth) { depth = SnowMath.HeightOfG(hm.GetCultivationMask(at)); }
            }
            v = new Vector2(ground, depth);
            s_corners[key] = v;
            return v;
        }
        private static bool Inside(Heightmap hm, Vector3 v)
        {
            Vector3 centre = hm.transform.position;
            // Half the heightmap's side in meters. Example: width 64 at scale 1 spans 32 m either
            // way from its centre.
            float half = hm.m_width * hm.m_scale * 0.5f;
            return Math.Abs(v.x - centre.x) <= half && Math.Abs(v.z - centre.z) <= half;
        }

        // ---- the minute's log ------------------------------------------------------------------------------------

        private static void WorldOnce(GameCamera cam)
        {
            // Runs once a session, on the first placement that gets this far.
            if (s_worldLogged) { return; }
            s_worldLogged = true;
            int mask = cam.m_blockCameraMask.value;
            // NameToLayer gives -1 for a missing layer, and the tests below guard against it.
            int pieceL = LayerMask.NameToLayer("piece"), blockerL = LayerMask.NameToLayer("blocker");
            Logs.Always("Camera in snow: the game's camera stops at " + LayerNames(mask)
                + "; solid snow (layer piece " + pieceL + "): " + (pieceL >= 0 && (mask & (1 << pieceL)) != 0 ? "yes" : "no")
                + ", the snowshoe floor (layer blocker " + blockerL + "): " + (blockerL >= 0 && (mask & (1 << blockerL)) != 0 ? "yes" : "no")
                + ". Its own Deep North snow check tests every " + Snow.M(cam.m_heightCheckDist) + " along the line from your eyes and eases "
                + Snow.F(cam.m_snowAvoidanceInertia * 100f, "0") + " % a frame; sphere " + Snow.M(cam.m_raycastWidth) + ", near clipping "
                + Snow.M(cam.m_nearClipPlaneMin) + " to " + Snow.M(cam.m_nearClipPlaneMax)
                + (OtherMods.Has("Azumatt.HearthBelow") ? ". Hearth Below " + OtherMods.VersionOf("Azumatt.HearthBelow")
                    + " is there: its own camera patch only turns the game's snow check off underground, which works with this" : "")
                + ". " + Key + " is " + Snow.OnOff(On) + ".");
        }

        private static string LayerNames(int mask)
        {
            List<string> names = new List<string>();
            // Unnamed layers are listed by their index.
            for (int i = 0; i < 32; i++) { if ((mask & (1 << i)) != 0) { string name = LayerMask.LayerToName(i); names.Add(string.IsNullOrEmpty(name) ? i.ToString() : name); } }
            return names.Count > 0 ? string.Join(", ", names.ToArray()) : "nothing";
        }

        // Counts what the camera's casts left out and logs it and what SnowDay did this frame, each at most every 10 s.
        private static void Report(Vector3 eye, Vector3 at, float game, float dist, float lift, float worst, float worstAt, float solidAt, float room, bool acted)
        {
            int frame = Time.frameCount;
            // The noted nearest hits belong to this frame only if s_skipFrame matches it; each
            // counter rises at most once a frame.
            if (s_skipFrame == frame && (!float.IsPositiveInfinity(s_skipChunk) || !float.IsPositiveInfinity(s_skipFloor)))
            {
                if (!float.IsPositiveInfinity(s_skipChunk)) { s_minChunk++; }
                if (!float.IsPositiveInfinity(s_skipFloor)) { s_minFloor++; }
                s_totalSkipped++;
                if (Logs.Due("cam-snow-hit", 10f)) { Logs.Info("cam-snow-hit", "Camera in snow: the game's camera check met " + (float.IsPositiveInfinity(s_skipChunk) ? ""
                        : "solid snow " + Snow.M(s_skipChunk) + " out (at " + Snow.Pos(s_skipChunkAt) + ")")
                        + (!float.IsPositiveInfinity(s_skipChunk) && !float.IsPositiveInfinity(s_skipFloor) ? " and " : "")
                        + (float.IsPositiveInfinity(s_skipFloor) ? "" : "the snowshoe floor " + Snow.M(s_skipFloor) + " out")
                        + "; left out of its hard stop (the camera eases instead): it put the camera " + Snow.M(game) + " from your eyes.", 10f); }
            }
            // The placement line is logged only in frames where SnowDay moved the camera.
            if (!acted || !Logs.Due("cam-snow", 10f)) { return; }
            string what = !float.IsPositiveInfinity(solidAt) && solidAt < game ? "solid snow " + Snow.M(solidAt) + " out along the line" : "";
            if (worst > 0f) { what += (what.Length > 0 ? " and " : "") + "deep snow " + Snow.M(worst) + " above the line " + Snow.M(worstAt) + " out (with " + Snow.M(CameraMath.Clearance) + " to spare)"; }
            // Having acted with neither solid nor deep snow found means only leftover easing moved
            // the camera.
            if (what.Length == 0) { what = "easing back from snow just left behind"; }
            Logs.Info("cam-snow", "Camera in snow at " + Snow.Pos(eye) + ": " + what + "; the game put the camera " + Snow.M(game) + " from your eyes, SnowDay at "
                + Snow.M(dist) + (lift > 0.001f ? ", lifted " + Snow.M(lift) : "") + " (plan " + Snow.M(s_state.PlanDist) + ", lift " + Snow.M(s_state.PlanLift)
                + (float.IsPositiveInfinity(room) ? "" : ", room above " + Snow.M(room)) + "); the game's own snow check "
                + (s_gameFired ? "would have put it at " + Snow.M(s_gameWould) + " (left out)" : "didn't fire") + ".", 10f);
        }

        /// <summary>
        /// s_total* counters cover the whole session; s_min* counters cover the current minute and
        /// are reset by Tick.
        /// </summary>
        private static long s_totalActed, s_totalFired, s_totalSkipped;
        private static float s_nextMinute;
        private static int s_revDist0, s_revLift0, s_minStarts, s_minEdge;
        private static float s_minStartJump, s_minZoom, s_minLift, s_minUnderMost, s_minJump, s_minClosest = float.PositiveInfinity;
        private static double s_minMs;
        private static int s_minFrames, s_minActed, s_minUnder, s_minNear, s_minBuried, s_minFired, s_minToggles, s_minChunk, s_minFloor, s_minOverflow;

        internal static void Tick(float dt)
        {
            // Real time keeps the minute independent of pauses and time scale.
            float t = Time.realtimeSinceStartup;
            if (t < s_nextMinute) { return; }
            // The first call only starts the timer and clears the counters without logging, since
            // those counts cover an unknown span.
            bool first = s_nextMinute == 0f; s_nextMinute = t + 60f;
            // Reversals are running totals in the state; subtracting the last minute's values
            // gives this minute's.
            int distTurns = s_state.Dist.Reversals - s_revDist0, liftTurns = s_state.Lift.Reversals - s_revLift0;
            s_revDist0 = s_state.Dist.Reversals; s_revLift0 = s_state.Lift.Reversals;
            // Nothing is logged for a quiet minute.
            if (!first && (s_minActed > 0 || s_minFired > 0 || s_minChunk > 0 || s_minFloor > 0 || s_minBuried > 0))
            {
                Logs.Info("cam-snow-minute", "Camera in snow, last minute (" + Key + " " + Snow.OnOff(On) + "): "
                    + (On ? "acted in " + s_minActed + " of " + s_minFrames + " frames near snow"
                        + (s_minActed > 0 ? " (brought closer by up to " + Snow.M(s_minZoom) + ", nearest " + Snow.M(s_minClosest) + " from your eyes; lifted up to " + Snow.M(s_minLift)
                            + "; turned back in after easing out " + distTurns + " times, the lift " + liftTurns + " times)" : "")
                        + ", under the drawn snow in " + s_minUnder + " frames" + (s_minUnder > 0 ? " (by up to " + Snow.M(s_minUnderMost) + ", while easing)" : "")
                        + ", near clipping made small in " + s_minNear + "; " + Snow.F(s_minFrames > 0 ? (float)(s_minMs / s_minFrames) : 0f, "0.000") + " ms a frame; "
                        + (s_minStarts > 0 ? "the snow's limit started " + s_minStarts + " times, its first frame at most " + Snow.M(s_minStartJump) + " in from where the game put the camera; " : "")
                        + (s_minEdge > 0 ? s_minEdge + " frames at the Deep North's edge (the terrain's snow outside its border); " : "") : "")
                    + "the game's own snow check fired in " + s_minFired + " frames and switched on or off " + s_minToggles + " times (each a jump of up to " + Snow.M(s_minJump) + (On ? ", left out" : "") + ")"
                    + (s_minChunk + s_minFloor > 0 ? "; solid snow left out of the camera's casts in " + s_minChunk + " frames, the snowshoe floor in " + s_minFloor : "")
                    + (s_minOverflow > 0 ? "; " + s_minOverflow + " casts met too much to sort (the game's own cast used)" : "")
                    + (s_minBuried > 0 ? "; your eyes were under the drawn snow in " + s_minBuried + " frames (left alone)" : "")
                    + ".", 50f);
            }
            // Every per-minute counter is cleared here, whether or not a line was logged.
            s_minFrames = s_minActed = s_minUnder = s_minNear = s_minBuried = s_minFired = s_minToggles = s_minChunk = s_minFloor = s_minOverflow = s_minStarts = s_minEdge = 0;
            s_minStartJump = s_minZoom = s_minLift = s_minUnderMost = s_minJump = 0f;
            s_minClosest = float.PositiveInfinity;
            s_minMs = 0;
        }
    }
}
