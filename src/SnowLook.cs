/*
 * Replaces the snow mask that each Deep North terrain material reads as _ClearedMaskTex with a
 * finer, optionally softened copy, rebuilt whenever the game regenerates the piece. A Harmony
 * postfix on Heightmap.Regenerate queues the piece, and Tick builds at most PerFrame queued pieces
 * a frame. Build unpacks the game's mask, lowers edge points where a neighbouring piece disagrees,
 * softens and upsamples through LookMath, then binds the result on the piece's material. Settings,
 * console overrides and headless detection resolve to one Mode through Current, and Restyle
 * re-applies a changed mode to every loaded piece. Summary, called from Tick, runs once a minute
 * to bind displaced copies again, scan seams and log counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SnowDay
{
    // The look of snow edges. The terrain shader reads the snow from a map (_ClearedMaskTex) with one
    // value per metre, so the edges of deep snow (trails, shovelled spots, around fires) are drawn in
    // steps. On each piece of Deep North terrain this binds a copy of that map in its place: four times
    // finer and curved, optionally with the 1 m steps of deep snow softened over a few metres, and with
    // the seams between neighbouring pieces drawn closed. Only the look: walking, building and the
    // shovel still read the game's own map.
    internal static class SnowLook
    {
        internal const string Section = "9 - Look and logs";

        /// <summary>
        /// Bound in Bind and null before that; FromSettings and SeamsOn treat null as Smooth off,
        /// Soften 0 and Seams off.
        /// </summary>
        internal static ConfigEntry<bool> Smooth;
        internal static ConfigEntry<int> Soften;
        internal static ConfigEntry<bool> Seams;

        /// <summary>
        /// Console choice for the rest of the session; null means the settings decide, and while it
        /// is set SettingsChanged returns without restyling.
        /// </summary>
        private static Mode? s_override;
        /// <summary>
        /// Console toggle for closing seams; null follows the Seams setting, and only "snowday look
        /// reset" or "setting" clears it again.
        /// </summary>
        private static bool? s_seamsOverride;
        /// <summary>
        /// True when the graphics device is Null; Current then returns Off, so AfterRegenerate
        /// returns at once and Tick builds nothing.
        /// </summary>
        private static bool s_headless;

        // pieces rebuilt each frame at most
        private const int PerFrame = 2;

        /// <summary>
        /// Priority: no graphics beats a console mode, which beats the settings.
        /// </summary>
        internal static Mode Current
        {
            get
            {
                if (s_headless) return Mode.Off;
                if (s_override.HasValue) return s_override.Value;
                return FromSettings();
            }
        }

        /// <summary>
        /// Maps the three settings to a mode. Example: Smooth on with Soften 2 gives Soft2; Smooth
        /// on with Soften 0 gives Hires4; Smooth off with Seams on gives Plain, which keeps the
        /// game's resolution but still builds a copy so seams can be closed.
        /// </summary>
        private static Mode FromSettings()
        {
            if (Smooth == null || !Smooth.Value) return SeamsOn ? Mode.Plain : Mode.Off;
            int r = Soften != null ? Soften.Value : 0;
            // Any value above 2 gives Soft3; the config range keeps the setting within 0..3.
            if (r > 0) return r == 1 ? Mode.Soft1 : r == 2 ? Mode.Soft2 : Mode.Soft3;
            return Mode.Hires4;
        }

        /// <summary>
        /// Modes that build and bind a copy; Off, Bilinear and Point only change the filter on the
        /// game's own map.
        /// </summary>
        private static bool Hires(Mode m)
        {
            return m == Mode.Hires2 || m == Mode.Hires4 || m == Mode.Blur || m == Mode.Plain
                || Radius(m) > 0;
        }

        // whether the seams between terrain pieces are drawn with one height (console: look seams)
        internal static bool SeamsOn => s_seamsOverride ?? (Seams != null && Seams.Value);

        /// <summary>
        /// Metres of softening per mode, zero for modes that only upsample; Round shares Soft2's
        /// radius and differs only through Cap.
        /// </summary>
        private static int Radius(Mode m)
        {
            return m == Mode.Soft1 ? 1 : m == Mode.Soft2 || m == Mode.Round ? 2 : m == Mode.Soft3 ? 3 : 0;
        }

        // how far the softening is allowed to raise the snow; Round is uncapped (comparison only)
        private static float Cap(Mode m)
        {
            // A cap of 1 is the full byte range; the bind log prints Cap × 2 m, so the logs read a
            // full mask byte as 2 m of snow.
            return m == Mode.Round ? 1f : LookMath.RaiseCap;
        }

        /// <summary>
        /// Creates the three entries under Section, then lets GrassSnow add its own; must run
        /// before Apply, which subscribes to these entries' SettingChanged.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Smooth = cfg.Bind(Section, "Smooth snow edges", true,
                SnowDayPlugin.Mine("Draws the edges of deep snow (trails, shovelled spots, around fires, at the edge of the "
                + "Deep North) from a smoothed copy of the game's snow map, four times finer, instead of its one value per "
                + "metre, so they curve instead of stepping in squares. Only how it looks: walking, building and the shovel "
                + "still use the game's own map. Costs a little memory and a few milliseconds whenever a piece of Deep North "
                + "terrain changes. The console command \"snowday look\" switches it on and off on the spot, for comparing."));
            Soften = cfg.Bind(Section, "Soften deep snow", 1, SnowDayPlugin.Mine(
                "With Smooth snow edges on: rounds off the 1 m steps of deep snow over this many metres, so the snow "
                + "walls beside trails, shovelled spots and fire holes slope instead of standing in square blocks. "
                + "Trail bottoms and shovelled spots keep their depth (at most 10 cm more snow is drawn there), only the "
                + "walls beside them are drawn lower near the edge. The ground is still built from 1 m squares, so it can't "
                + "be finer than that. Only how it looks. 0: off (as SnowDay 1.0.0); 1: softly rounded; 2 and 3: rounder "
                + "and wider. \"snowday look soft\", \"soft2\", \"soft3\" and \"hires4\" compare them on the spot.",
                new AcceptableValueRange<int>(0, 3)));
            // Independent of Smooth: with Smooth off but this on, FromSettings picks Plain so
            // seams are still closed.
            Seams = cfg.Bind(Section, "Close snow seams", true, SnowDayPlugin.Mine(
                "The ground is drawn in 64 m pieces, and where two pieces disagree about the snow on the edge they share "
                + "(the game keeps them in step only now and then), each draws its own height there: a crack along the edge "
                + "you can see the ground through. Deep snow makes these cracks far taller than the game's own snow. On: "
                + "both pieces draw the lower snow on their shared edge, so the snow surface stays closed. Only how it looks; "
                + "works with or without Smooth snow edges. \"snowday look seams\" switches it on and off on the spot."));

            GrassSnow.Bind(cfg);
        }

        /// <summary>
        /// Shader property id of _ClearedMaskTex, set by Apply; -1 until then.
        /// </summary>
        private static int s_maskId = -1;
        /// <summary>
        /// Accessors for Heightmap's private m_paintMask and m_materialInstance; null until Apply,
        /// and Eligible returns false while s_mask is null.
        /// </summary>
        private static AccessTools.FieldRef<Heightmap, Texture2D> s_mask;
        private static AccessTools.FieldRef<Heightmap, Material> s_material;

        /// <summary>
        /// One held copy per piece; its texture is destroyed in Forget, Restyle, Cleanup, or in
        /// Build when the size changes.
        /// </summary>
        private static readonly Dictionary<Heightmap, Copy> s_copies = new Dictionary<Heightmap, Copy>();
        /// <summary>
        /// FIFO build queue; s_queued mirrors its contents so Enqueue ignores duplicates and
        /// RedoNeighbours can skip pieces already waiting.
        /// </summary>
        private static readonly List<Heightmap> s_queue = new List<Heightmap>();
        private static readonly HashSet<Heightmap> s_queued = new HashSet<Heightmap>();

        // scratch buffers, all a few hundred KB at most, reused so rebuilding a piece cause no garbage
        private static byte[] s_src;
        private static byte[] s_soft;
        private static byte[] s_dst;
        /// <summary>
        /// Grows only (checked with &lt;), while the other buffers are reallocated to exact
        /// lengths.
        /// </summary>
        private static float[] s_tmp;
        private static float[] s_blur;
        /// <summary>
        /// Reassigned from GetPixels32 at the start of every build rather than reused.
        /// </summary>
        private static Color32[] s_in;
        private static Color32[] s_out;

        // counters for the status and the once-a-minute summary
        private static int s_built;
        /// <summary>
        /// s_built and s_seamPointsTotal count the whole session for Status; the s_minute* counters
        /// are zeroed by Summary after each minute's log.
        /// </summary>
        private static int s_minuteBuilt;
        private static int s_minuteRebound;
        private static int s_minuteSoftened;
        private static int s_minuteChanged;
        private static int s_minuteSeamPoints;
        private static int s_minuteSeamMost;
        private static int s_minuteRedone;
        private static long s_seamPointsTotal;
        private static double s_minuteMs;
        private static double s_lastMs;
        /// <summary>
        /// Real time of the next summary; it starts at 0, so the first Tick runs one at once.
        /// </summary>
        private static float s_nextSummary;
        /// <summary>
        /// Name of the texture last found bound in place of a copy, quoted in the minute log.
        /// </summary>
        private static string s_reboundFrom;
        /// <summary>
        /// Each gates a one-time log: the first bind in Build and the first shader description in
        /// AfterRegenerate.
        /// </summary>
        private static bool s_bindLogged;
        private static bool s_shaderLogged;

        /// <summary>
        /// The shader id and field accessors are set before PatchAll so the postfixes can use them,
        /// and SnowSeams.Init receives the same mask accessor; the SettingChanged subscriptions
        /// need Bind to have run first.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            s_maskId = Shader.PropertyToID("_ClearedMaskTex");
            s_mask = AccessTools.FieldRefAccess<Heightmap, Texture2D>("m_paintMask");
            s_material = AccessTools.FieldRefAccess<Heightmap, Material>("m_materialInstance");
            SnowSeams.Init(s_mask);

            // A Null graphics device means nothing is rendered; Current then stays Off whatever
            // the settings or the console say.
            s_headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            if (s_headless) Logs.Always("Look: this game has no graphics (a dedicated server), so it never smooths snow edges; players' own games still do.");

            // Patches the two postfixes declared in this class, on Regenerate and on OnDestroy.
            h.PatchAll(typeof(SnowLook));

            Smooth.SettingChanged += (s, e) => SettingsChanged();
            Soften.SettingChanged += (s, e) => SettingsChanged();
            Seams.SettingChanged += (s, e) => SettingsChanged();

            GrassSnow.Apply(h);
        }

        /// <summary>
        /// A change to any of the three entries lands here; while a console mode (s_override) is
        /// set the change is not applied until "snowday look setting" clears it.
        /// </summary>
        private static void SettingsChanged()
        {
            if (s_override.HasValue) return;
            Logs.Always("Look: smooth snow edges " + Snow.OnOff(Smooth.Value) + ", soften deep snow "
                + Soften.Value + " m, close snow seams " + Snow.OnOff(SeamsOn) + ": " + ModeName(Current) + ".");
            Restyle();
        }

        // the game re-created the cleared mask
        [HarmonyPatch(typeof(Heightmap), "Regenerate")]
        [HarmonyPostfix]
        private static void AfterRegenerate(Heightmap __instance)
        {
            Mode mode = Current;
            // Off and ineligible pieces are left untouched, so they keep whatever the game bound.
            if (mode == Mode.Off || !Eligible(__instance)) return;

            Texture2D mask = s_mask(__instance);
            // The first eligible regenerate of the session describes the shader, once.
            if (!s_shaderLogged) LogShader(__instance, mask);

            // These two comparison modes only set the filter on the game's own map; no copy is
            // queued.
            if (mode == Mode.Point || mode == Mode.Bilinear)
            {
                mask.filterMode = mode == Mode.Point ? FilterMode.Point : FilterMode.Bilinear;
                return;
            }

            // bind the copy we already hold again until the piece is rebuilt
            if (s_copies.TryGetValue(__instance, out Copy c) && c.Tex != null)
                s_material(__instance)?.SetTexture(s_maskId, c.Tex);

            // Building happens later in Tick, not here, so a burst of regenerates costs at most
            // PerFrame builds a frame; the held copy bound above covers the gap.
            Enqueue(__instance);
        }

        [HarmonyPatch(typeof(Heightmap), "OnDestroy")]
        [HarmonyPostfix]
        private static void AfterDestroy(Heightmap __instance)
        {
            Forget(__instance);
        }

        /// <summary>
        /// Only near pieces that touch the Deep North and have both a mask and a material instance
        /// get a copy; distant LOD pieces are skipped.
        /// </summary>
        private static bool Eligible(Heightmap hm)
        {
            return hm != null && !hm.IsDistantLod && s_mask != null && s_mask(hm) != null
                && s_material(hm) != null && hm.HaveBiome(Heightmap.Biome.DeepNorth);
        }

        private static void Enqueue(Heightmap hm)
        {
            // HashSet.Add returns false for a piece already waiting, so each piece is queued once
            // and keeps its first place.
            if (s_queued.Add(hm)) s_queue.Add(hm);
        }

        /// <summary>
        /// Drops the copy and any queued entry of a destroyed piece, so it is neither rebuilt nor
        /// kept as a dictionary key.
        /// </summary>
        private static void Forget(Heightmap hm)
        {
            if (hm == null) return;
            if (s_copies.TryGetValue(hm, out Copy copy))
            {
                if (copy.Tex != null) UnityEngine.Object.Destroy(copy.Tex);
                s_copies.Remove(hm);
            }
            // List.Remove is a linear search, so it runs only when the set says the piece is
            // queued.
            if (s_queued.Remove(hm)) s_queue.Remove(hm);
        }

        internal static void Tick(float dt)
        {
            // Summary runs first, so the minute log and rebinding happen even when the queue is
            // empty.
            Summary();
            if (s_queue.Count == 0) return;

            // The mode is read once per tick; a piece queued under an older mode is built with the
            // current one.
            Mode mode = Current;
            int built = 0;
            while (built < PerFrame && s_queue.Count > 0)
            {
                Heightmap hm = s_queue[0];
                s_queue.RemoveAt(0);
                s_queued.Remove(hm);
                // Pieces no longer eligible, or dequeued while the mode makes no copy, are dropped
                // without counting against PerFrame, so one tick can drain many such entries yet
                // builds at most two.
                if (Hires(mode) && Eligible(hm))
                {
                    Build(hm, mode);
                    built++;
                }
            }
        }

        /// <summary>
        /// Unpacks the game's mask into RGBA bytes, lowers edge points against disagreeing
        /// neighbours, softens, upsamples, packs and uploads the copy, binds it, then checks
        /// whether neighbours must be rebuilt against this piece's edge.
        /// </summary>
        private static void Build(Heightmap hm, Mode mode)
        {
            Stopwatch watch = Stopwatch.StartNew();
            Texture2D mask = s_mask(hm);
            int size = mask.width;
            // Non-square masks and masks under 4 px are left alone, keeping whatever texture is
            // bound.
            if (size < 4 || mask.height != size) return;

            // Plain keeps the game's resolution, Hires2 doubles it, and every other building mode
            // quadruples it. Example: a 64 px mask in Soft1 gives fine = 256, so s_dst holds 256 ×
            // 256 × 4 = 262,144 bytes and s_tmp at least 64 × 256 × 4 = 65,536 floats.
            int scale = mode == Mode.Plain ? 1 : mode == Mode.Hires2 ? 2 : 4;
            int fine = size * scale;
            int radius = Radius(mode);
            // Only Blur uses the B-spline kernel; all other modes use Catmull-Rom.
            Kernel kernel = mode == Mode.Blur ? Kernel.BSpline : Kernel.CatmullRom;

            s_in = mask.GetPixels32();
            // The three source-sized buffers are reallocated together when the mask size changes,
            // so all three match the current size.
            if (s_src == null || s_src.Length != size * size * 4)
            {
                s_src = new byte[size * size * 4];
                s_soft = new byte[size * size * 4];
                s_blur = new float[size * size];
            }
            if (s_dst == null || s_dst.Length != fine * fine * 4) s_dst = new byte[fine * fine * 4];
            if (s_tmp == null || s_tmp.Length < size * fine * 4) s_tmp = new float[size * fine * 4];
            if (s_out == null || s_out.Length != fine * fine) s_out = new Color32[fine * fine];

            // Interleaves the pixels as RGBA bytes: pixel i occupies s_src[4i] to s_src[4i+3], the
            // layout the LookMath calls below work on.
            for (int i = 0, k = 0; i < s_in.Length; i++, k += 4)
            {
                Color32 px = s_in[i];
                s_src[k] = px.r;
                s_src[k + 1] = px.g;
                s_src[k + 2] = px.b;
                s_src[k + 3] = px.a;
            }

            if (!s_copies.TryGetValue(hm, out Copy copy))
                s_copies[hm] = copy = new Copy();

            // draw the lower snow on edges shared with a neighbour that disagrees
            bool seams = SeamsOn;
            // Used is reset first, so a direction skipped below (seams off, no eligible neighbour,
            // FillLine failing) records 0.
            for (int dir = 0; dir < 8; dir++)
            {
                copy.Used[dir] = 0;
                if (!seams) continue;
                Heightmap other = SnowSeams.Neighbour(hm, SnowSeams.DX[dir], SnowSeams.DZ[dir]);
                if (other == null || !Eligible(other)) continue;
                byte[] line = SnowSeams.Line(size);
                if (!SnowSeams.FillLine(other, size, SnowSeams.DX[dir], SnowSeams.DZ[dir], line, 1)) continue;
                // The neighbour's edge is hashed before CloseSeam runs, and the hash is stored
                // even when no point differs, so RedoNeighbours can later tell whether that edge
                // has changed since this build.
                copy.Used[dir] = LookMath.LineHash(line, LookMath.SharedCount(size, SnowSeams.DX[dir], SnowSeams.DZ[dir]));
                // CloseSeam edits s_src in place, so softening and upsampling work from the
                // lowered edge. It returns the count of changed points and, in most, the largest
                // difference in mask bytes; the log turns this into metres as most × 2 / 255, so
                // 26 reads as about 0.20 m.
                int points = LookMath.CloseSeam(s_src, size, SnowSeams.DX[dir], SnowSeams.DZ[dir], line, 1, out int most);
                if (points == 0) continue;
                s_minuteSeamPoints += points;
                s_seamPointsTotal += points;
                if (most > s_minuteSeamMost) s_minuteSeamMost = most;
                Logs.Info("look-seam", "Look: the terrain at " + Snow.Pos(hm.transform.position) + " and its neighbour at "
                    + Snow.Pos(other.transform.position) + " disagree on " + points + " points of their shared edge (up to "
                    + Snow.M(most * 2f / 255f) + " of snow); both are drawn with the lower snow there.", 10f);
            }

            // Without softening, the seam-lowered source goes straight to upsampling.
            byte[] source = s_src;
            if (radius > 0)
            {
                // The loop below compares s_src and s_soft at byte offset 1 of every pixel, the
                // green channel, and counts the pixels whose value differs.
                LookMath.Soften(s_src, s_soft, size, radius, 1, Cap(mode), s_blur);
                source = s_soft;
                s_minuteSoftened++;
                int changed = 0;
                for (int i = 1; i < s_src.Length; i += 4)
                    if (s_src[i] != s_soft[i]) changed++;
                s_minuteChanged += changed;
            }

            // Upsamples into s_dst, fine × fine RGBA bytes, with s_tmp as scratch; the loop after
            // it repacks the bytes as Color32 for SetPixels32.
            LookMath.Upsample(source, size, scale, kernel, s_dst, s_tmp);
            for (int i = 0, k = 0; i < s_out.Length; i++, k += 4)
                s_out[i] = new Color32(s_dst[k], s_dst[k + 1], s_dst[k + 2], s_dst[k + 3]);

            // The texture is recreated only when missing or when its width no longer equals fine,
            // for example after switching from Plain (×1) to Hires4 (×4); the old one is destroyed
            // first.
            if (copy.Tex == null || copy.Tex.width != fine)
            {
                if (copy.Tex != null) UnityEngine.Object.Destroy(copy.Tex);
                // RGBA32 with a mip chain; the wrap mode is copied from the game's mask so both
                // sample their borders the same way.
                Texture2D tex = new Texture2D(fine, fine, TextureFormat.RGBA32, true, false);
                tex.name = "sylero_sd_snowmask";
                tex.wrapMode = mask.wrapMode;
                tex.filterMode = FilterMode.Bilinear;
                copy.Tex = tex;
            }
            copy.Mode = mode;
            copy.Tex.SetPixels32(s_out);
            // Apply(true, false) recomputes the mip levels from the new pixels and keeps the
            // texture readable.
            copy.Tex.Apply(true, false);
            mask.filterMode = FilterMode.Bilinear;
            Material material = s_material(hm);
            material.SetTexture(s_maskId, copy.Tex);

            watch.Stop();
            // Covers Build from its start up to here, seam checks and upload included; it feeds
            // Status and the minute average.
            s_lastMs = watch.Elapsed.TotalMilliseconds;
            s_built++;
            s_minuteBuilt++;
            s_minuteMs += s_lastMs;

            if (!s_bindLogged)
            {
                s_bindLogged = true;
                // Read back after setting it, so the one-time log shows whether the material now
                // really holds this copy.
                Texture bound = material.GetTexture(s_maskId);
                Logs.Once("look-bind", "Look: " + ModeName(mode) + ": bound " + copy.Tex.name + " (" + fine + " x " + fine
                    + " px, RGBA32, bilinear, " + copy.Tex.mipmapCount + " mip levels) as _ClearedMaskTex on the terrain material '"
                    + material.name + "' (shader '" + (material.shader != null ? material.shader.name : "?") + "') at "
                    + Snow.Pos(hm.transform.position) + " in place of the game's '" + mask.name + "' (" + size + " x " + size
                    + " px); read back: " + ((object)bound == copy.Tex ? "ours"
                        : "'" + (bound != null ? bound.name : "nothing") + "' (something else binds it)")
                    + (radius > 0 ? "; softened over " + radius + " m (" + (Cap(mode) < 1f
                        ? "snow raised by at most " + Snow.F(Cap(mode) * 2f, "0.00") + " m" : "no limit") + ", outer ring kept)" : "")
                    + ".");
            }
            Logs.Info("look-build", "Look: " + ModeName(mode) + " snow map for the terrain at " + Snow.Pos(hm.transform.position)
                + ", " + fine + " px, " + Snow.F((float)s_lastMs, "0.0") + " ms.", 1e9f);

            // Once this piece's edges are settled, neighbours that were built against a different
            // edge of it are queued again.
            if (seams) RedoNeighbours(hm, size);
        }

        // neighbours whose copy was built against another edge than this piece has now are rebuilt
        private static void RedoNeighbours(Heightmap hm, int size)
        {
            // Looks at each neighbour from its own side: Opposite[dir] points back to this piece,
            // and the hash of this piece's edge seen that way is compared with what the neighbour
            // stored in Used at its build. Neighbours without a copy or already queued are
            // skipped, and so is any whose FillLine fails.
            for (int dir = 0; dir < 8; dir++)
            {
                Heightmap other = SnowSeams.Neighbour(hm, SnowSeams.DX[dir], SnowSeams.DZ[dir]);
                if (other == null || !s_copies.TryGetValue(other, out Copy copy) || s_queued.Contains(other)) continue;
                int back = SnowSeams.Opposite[dir];
                byte[] line = SnowSeams.Line(size);
                if (SnowSeams.FillLine(hm, size, SnowSeams.DX[back], SnowSeams.DZ[back], line, 1)
                    && copy.Used[back] != LookMath.LineHash(line, LookMath.SharedCount(size, SnowSeams.DX[back], SnowSeams.DZ[back])))
                {
                    Enqueue(other);
                    s_minuteRedone++;
                }
            }
        }

        private static void Restyle()
        {
            // Building modes queue a rebuild and leave the present copy bound until then; the
            // others put the game's map back on the material and destroy the copy. Pieces that are
            // not eligible are skipped and not counted.
            Mode mode = Current;
            bool hires = Hires(mode);
            int count = 0;
            foreach (Heightmap hm in Heightmap.GetAllHeightmaps())
            {
                if (!Eligible(hm)) continue;
                Texture2D mask = s_mask(hm);
                // Only Point uses point filtering; every other mode, Off included, sets the game's
                // map to bilinear.
                mask.filterMode = mode == Mode.Point ? FilterMode.Point : FilterMode.Bilinear;
                if (hires)
                {
                    Enqueue(hm);
                }
                else
                {
                    s_material(hm).SetTexture(s_maskId, mask);
                    if (s_copies.TryGetValue(hm, out Copy copy))
                    {
                        if (copy.Tex != null) UnityEngine.Object.Destroy(copy.Tex);
                        s_copies.Remove(hm);
                    }
                }
                count++;
            }
            Logs.Always("Look: " + ModeName(mode) + " on " + count + " loaded pieces of Deep North terrain"
                + (hires ? " (rebuilt " + PerFrame + " a frame)" : "") + ".");
        }

        private static void Summary()
        {
            // Real time, so pauses and the game's time scale don't stretch the minute.
            float now = Time.realtimeSinceStartup;
            if (now < s_nextSummary) return;
            s_nextSummary = now + 60f;

            int held = 0;
            int bound = 0;
            bool hires = Hires(Current);
            // held counts copies whose piece and material still exist; a copy no longer found on
            // its material is bound again, but only while the mode builds copies.
            foreach (KeyValuePair<Heightmap, Copy> pair in s_copies)
            {
                Heightmap hm = pair.Key;
                Copy copy = pair.Value;
                if (hm == null || copy.Tex == null || s_material == null) continue;
                Material material = s_material(hm);
                if (material == null) continue;
                held++;
                Texture tex = material.GetTexture(s_maskId);
                // Cast to object so this is a plain reference comparison rather than Unity's
                // overloaded equality.
                if ((object)tex == copy.Tex)
                {
                    bound++;
                }
                else if (hires)
                {
                    s_reboundFrom = tex != null ? tex.name : "nothing";
                    material.SetTexture(s_maskId, copy.Tex);
                    s_minuteRebound++;
                }
            }

            // The seam scan and the grass summary run only with graphics; a scan that throws is
            // logged as a warning and the rest of the summary still runs.
            if (!s_headless)
            {
                try
                {
                    SnowSeams.Scan(Eligible);
                }
                catch (Exception e)
                {
                    Logs.Warn("seam-scan", "Seams: the check failed: " + e.GetType().Name + ": " + e.Message, 300f);
                }
                // Logged only when pairs were checked and something is off: a disagreeing pair,
                // points lowered this minute, or ground that differs.
                if (SnowSeams.Pairs > 0 && (SnowSeams.BadPairs > 0 || s_minuteSeamPoints > 0 || SnowSeams.GroundPairs > 0))
                {
                    Logs.Info("seam-minute", "Seams: " + SnowSeams.Pairs + " pairs of neighbouring Deep North terrain pieces checked: "
                        + SnowSeams.BadPairs + " disagree about the snow on their shared edge (" + SnowSeams.BadPoints
                        + " points more than 10 cm apart" + (SnowSeams.BadPairs > 0
                            ? ", the worst " + Snow.M(SnowSeams.WorstByte * 2f / 255f) + " at " + Snow.Pos(SnowSeams.WorstAt) : "")
                        + "); " + (SeamsOn && Hires(Current)
                            ? "drawn closed: " + s_minuteSeamPoints + " edge points drawn lower in the last minute (up to "
                                + Snow.M(s_minuteSeamMost * 2f / 255f) + "), " + s_minuteRedone + " neighbours redone"
                            : "close snow seams is off, so they show as cracks")
                        + "; the ground itself differs on " + SnowSeams.GroundPairs + " shared edges (" + SnowSeams.GroundPoints
                        + " points more than " + Snow.M(0.05f) + " apart" + (SnowSeams.GroundPairs > 0
                            ? ", the worst " + Snow.M(SnowSeams.GroundWorst) + " at " + Snow.Pos(SnowSeams.GroundWorstAt)
                                + ": the game's own crack, not changed by SnowDay" : "")
                        + ").", 50f);
                }
                GrassSnow.Summary();
            }
            // Seam counters are zeroed even headless or when nothing was logged, so each minute
            // starts from zero.
            s_minuteSeamPoints = 0;
            s_minuteSeamMost = 0;
            s_minuteRedone = 0;

            if (s_minuteBuilt > 0 || s_minuteRebound > 0)
            {
                // Math.Max keeps the average defined in a minute that saw rebinds but no builds.
                Logs.Info("look-minute", "Look: " + ModeName(Current) + ": " + s_minuteBuilt + " snow maps rebuilt in the last minute, "
                    + Snow.F((float)(s_minuteMs / Math.Max(1, s_minuteBuilt)), "0.0") + " ms each on average"
                    + (s_minuteSoftened > 0 ? ", " + s_minuteSoftened + " softened (" + s_minuteChanged + " snow points drawn differently)" : "")
                    + "; " + held + " held, " + bound + " of them bound as _ClearedMaskTex"
                    + (s_minuteRebound > 0 ? ", " + s_minuteRebound + " found replaced (by '" + s_reboundFrom + "') and bound again" : "")
                    + ".", 50f);
            }
            s_minuteBuilt = 0;
            s_minuteMs = 0d;
            s_minuteRebound = 0;
            s_minuteSoftened = 0;
            s_minuteChanged = 0;
        }

        // describes the terrain material and shader once, for reports
        private static void LogShader(Heightmap hm, Texture2D mask)
        {
            // Set before the try, so a failure is reported once rather than on every later
            // regenerate.
            s_shaderLogged = true;
            try
            {
                Material material = s_material(hm);
                Shader shader = material.shader;
                bool tessellation = Shader.IsKeywordEnabled("TESSELATION_ON");
                string inList = "unknown";
                GraphicsSettingsManager settings = GraphicsSettingsManager.Instance;
                if (settings != null)
                {
                    // Reads the manager's private m_tesselationShaders by reflection to report
                    // whether the terrain shader is in it; the answer stays "unknown" when the
                    // manager or the list is missing.
                    Shader[] shaders = Traverse.Create(settings).Field("m_tesselationShaders").GetValue<Shader[]>();
                    if (shaders != null)
                    {
                        inList = shaders.Any(s => s == shader) ? "yes"
                            : "no (it has " + string.Join(", ", shaders.Where(s => s != null).Select(s => s.name).ToArray()) + ")";
                    }
                }

                List<string> props = new List<string>();
                List<string> alsoAs = new List<string>();
                if (shader != null)
                {
                    int count = shader.GetPropertyCount();
                    for (int i = 0; i < count; i++)
                    {
                        string name = shader.GetPropertyName(i);
                        ShaderPropertyType type = shader.GetPropertyType(i);
                        string text = name + ":" + type;
                        if (type == ShaderPropertyType.Range)
                        {
                            Vector2 limits = shader.GetPropertyRangeLimits(i);
                            text = text + "(" + Snow.F(limits.x, "0.###") + ".." + Snow.F(limits.y, "0.###") + ")="
                                + Snow.F(material.GetFloat(name), "0.###");
                        }
                        else if (type == ShaderPropertyType.Float)
                        {
                            text = text + "=" + Snow.F(material.GetFloat(name), "0.###");
                        }
                        else if (type == ShaderPropertyType.Texture)
                        {
                            Texture tex = material.GetTexture(name);
                            text = text + "=" + (tex != null ? tex.name : "none");
                            // Other texture properties that hold the very same mask object are
                            // collected, so the log shows every name it is bound under.
                            if ((object)tex == mask && name != "_ClearedMaskTex") alsoAs.Add(name);
                        }
                        props.Add(text);
                    }
                }

                Logs.Once("look-shader", "Look: the terrain draws with material '" + material.name + "', shader '"
                    + (shader != null ? shader.name : "?") + "' (" + (shader != null
                        ? shader.subshaderCount + " subshaders, its max LOD " + shader.maximumLOD + ", global max LOD " + Shader.globalMaximumLOD
                        : "")
                    + "); the game's Tessellation setting is " + Snow.OnOff(tessellation)
                    + " (TESSELATION_ON); this shader is in the game's tessellation list: " + inList
                    + "; keywords on the material: " + string.Join(" ", material.shaderKeywords ?? new string[0])
                    + "; the snow map '" + mask.name + "' is bound as _ClearedMaskTex"
                    + (alsoAs.Count > 0 ? " and also as " + string.Join(", ", alsoAs.ToArray()) : " only")
                    + "; its filter " + mask.filterMode + ", wrap " + mask.wrapMode + ", " + mask.width + " px, "
                    + mask.mipmapCount + " mip levels.");
                Logs.Once("look-props", "Look: terrain shader properties: " + string.Join("; ", props.ToArray()) + ".");
            }
            catch (Exception e)
            {
                Logs.Warn("look-shader", "Look: could not describe the terrain shader: " + e.GetType().Name + ": " + e.Message, 10f);
            }
        }

        /// <summary>
        /// Destroys every held copy and empties the queue; console overrides and counters are kept.
        /// </summary>
        internal static void Cleanup()
        {
            foreach (Copy copy in s_copies.Values)
                if (copy.Tex != null) UnityEngine.Object.Destroy(copy.Tex);
            s_copies.Clear();
            s_queue.Clear();
            s_queued.Clear();
        }

        /// <summary>
        /// Status shows only the text up to the first space, and each name starts with its console
        /// word, so that short form can be typed back.
        /// </summary>
        internal static string ModeName(Mode mode)
        {
            switch (mode)
            {
                case Mode.Off: return "off (the game's own look)";
                case Mode.Bilinear: return "bilinear (the game's own map, smooth filter)";
                case Mode.Point: return "point (the game's own map, no filtering)";
                case Mode.Hires2: return "hires2 (2x finer, curved)";
                case Mode.Hires4: return "hires4 (4x finer, curved; SnowDay 1.0.0)";
                case Mode.Soft1: return "soft (4x finer, curved, deep snow softened over 1 m)";
                case Mode.Soft2: return "soft2 (4x finer, curved, deep snow softened over 2 m)";
                case Mode.Soft3: return "soft3 (4x finer, curved, deep snow softened over 3 m)";
                case Mode.Round: return "round (4x finer, deep snow blurred over 2 m with no limit: rounder holes, but narrow trails and shovelled spots drawn shallower; for comparing)";
                case Mode.Plain: return "plain (the game's own map, only the seams between terrain pieces closed)";
                default: return "blur (4x finer, softer)";
            }
        }

        // console: snowday look [mode]
        internal static IEnumerable<string> Command(string arg)
        {
            // Null becomes empty, and trimming and lowercasing let "Soft2 " match "soft2".
            string word = (arg ?? "").Trim().ToLowerInvariant();
            // on means the settings' own mode, or Soft1 when the settings give Off, so on never
            // selects Off. Example: Smooth off and Seams off give Off from the settings, so on
            // picks Soft1.
            Mode on = FromSettings() == Mode.Off ? Mode.Soft1 : FromSettings();
            Mode mode;
            switch (word)
            {
                case "":
                    // A bare "snowday look" switches between Off and on, judged by Current, which
                    // includes any console override.
                    mode = Current == Mode.Off ? on : Mode.Off;
                    break;
                case "off":
                    mode = Mode.Off;
                    break;
                case "on":
                    mode = on;
                    break;
                case "hires4":
                    mode = Mode.Hires4;
                    break;
                case "hires2":
                    mode = Mode.Hires2;
                    break;
                case "soft":
                case "soft1":
                    mode = Mode.Soft1;
                    break;
                case "soft2":
                    mode = Mode.Soft2;
                    break;
                case "soft3":
                    mode = Mode.Soft3;
                    break;
                case "round":
                    mode = Mode.Round;
                    break;
                case "plain":
                    mode = Mode.Plain;
                    break;
                case "seams":
                    // Flips relative to the value in effect. With no console mode and Smooth off,
                    // this also moves Current between Off and Plain, since FromSettings picks
                    // Plain whenever seams are on.
                    s_seamsOverride = !SeamsOn;
                    Restyle();
                    return new[] { "Look: closing the seams between terrain pieces " + Snow.OnOff(SeamsOn) + " until you quit ("
                        + ModeName(Current) + (SeamsOn && !Hires(Current)
                            ? "; it needs a look drawn from SnowDay's copy: try \"snowday look plain\" or \"soft\"" : "") + ")." };
                case "blur":
                    mode = Mode.Blur;
                    break;
                case "point":
                    mode = Mode.Point;
                    break;
                case "bilinear":
                    mode = Mode.Bilinear;
                    break;
                case "reset":
                case "setting":
                    s_override = null;
                    s_seamsOverride = null;
                    Restyle();
                    return new[] { "Look: back to the setting: " + ModeName(Current) + "." };
                // Unknown words change nothing and print the list of modes.
                default:
                    return new[] { "Look modes: off, on (= the settings' look), soft, soft2, soft3, round, hires4 (1.0.0), hires2, plain, "
                        + "blur, point, bilinear, setting; \"snowday look seams\" switches closing the seams. Now: " + ModeName(Current)
                        + ", seams " + (SeamsOn ? "closed" : "as the game draws them") + "." };
            }
            // Every mode word ends here: the choice holds until quit or "setting", and Restyle
            // applies it to the loaded pieces at once.
            s_override = mode;
            Restyle();
            return new[] { "Look: " + ModeName(mode) + " until you quit (\"snowday look setting\" goes back to the setting)." };
        }

        internal static IEnumerable<string> Status()
        {
            // Yields four lines lazily; the first is a short form using the first word of
            // ModeName.
            yield return "snow edges " + ModeName(Current).Split(' ')[0] + (s_override.HasValue ? " (console)" : "")
                + ", seams " + (SeamsOn ? "closed" : "open") + ", " + GrassSnow.Describe();
            yield return "Look: " + ModeName(Current) + (s_override.HasValue ? ", set by the console" : ", from the settings") + "; "
                + s_copies.Count + " smoothed snow maps held, " + s_queue.Count + " waiting, " + s_built + " built this session"
                + (s_built > 0 ? ", last " + Snow.F((float)s_lastMs, "0.0") + " ms" : "")
                + "; the game's Tessellation setting is "
                + (s_headless ? "not used (no graphics)" : Snow.OnOff(Shader.IsKeywordEnabled("TESSELATION_ON"))) + ".";
            yield return "Seams: close snow seams " + Snow.OnOff(SeamsOn) + (s_seamsOverride.HasValue ? " (console)" : "") + "; "
                + s_seamPointsTotal + " edge points drawn lower this session; last check: " + SnowSeams.BadPairs + " of "
                + SnowSeams.Pairs + " neighbouring pieces disagree" + (SnowSeams.BadPairs > 0
                    ? " (the worst " + Snow.M(SnowSeams.WorstByte * 2f / 255f) + " at " + Snow.Pos(SnowSeams.WorstAt) + ")" : "")
                + "; the ground itself differs on " + SnowSeams.GroundPairs + " (the game's own, not changed by SnowDay"
                + (SnowSeams.GroundPairs > 0
                    ? "; the worst " + Snow.M(SnowSeams.GroundWorst) + " at " + Snow.Pos(SnowSeams.GroundWorstAt) : "")
                + ").";
            yield return GrassSnow.Status();
        }

        // the finer copy held for one piece of terrain, and the neighbours' edges it was built against
        private sealed class Copy
        {
            /// <summary>
            /// Tex is the uploaded copy and Mode what it was built with; Used holds, per direction,
            /// the LineHash of the neighbour's edge it was built against, 0 where no edge was used.
            /// </summary>
            internal Texture2D Tex;
            internal Mode Mode;
            internal readonly int[] Used = new int[8];
        }

        /// <summary>
        /// Console words map one to one except that soft and soft1 both give Soft1; the settings
        /// only ever yield Off, Plain, Hires4 and Soft1 to Soft3.
        /// </summary>
        internal enum Mode
        {
            Off,
            Bilinear,
            Point,
            Hires2,
            Hires4,
            Blur,
            Soft1,
            Soft2,
            Soft3,
            Round,
            Plain,
        }
    }
}
