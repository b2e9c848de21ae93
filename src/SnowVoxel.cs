/*
 * Works on snow stored as chunks of 16 × 16 × 16 density bytes, where a sample of 128 or more is
 * solid and the drawn surface sits at 127.5. Brush and Melt change a chunk's array in place and
 * return the net density change. SmoothChanges and SettledChanges instead return packed (index,
 * value) lists, which SetChanges later applies or only counts. A 20-cube padded copy is filled by
 * Gather from the chunk and its 26 neighbours, and SmoothChanges, Melt's repose pass and Mesh all
 * read across chunk faces through it. Touched names the neighbours whose meshes a change reaches,
 * and Encode and Decode turn a chunk into a run-length byte blob and back.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace SnowDay
{
    // Everything the snow volume does, as plain functions over a flat byte array - no
    // UnityEngine here. The map is one byte per sample; a padded copy also holds each
    // neighbour's border, so the surface is smooth across chunk seams.
    internal static class SnowVoxel
    {
        /// <summary>
        /// Chunks are 16 samples on a side, so Count is 4096 and every sample index fits in the low
        /// 16 bits that the packed change lists use.
        /// </summary>
        internal const int N = 16, Count = N * N * N;
        /// <summary>
        /// Samples sit 0.5 m apart, so a chunk spans 8 m. Sample x of chunk cx lies at world cx *
        /// ChunkSize + x * Voxel, and the same holds on every axis.
        /// </summary>
        internal const float Voxel = 0.5f, ChunkSize = Voxel * N;

        // Density rather than inside/outside, so the surface sits between samples.
        internal const int Solid = 128;
        /// <summary>
        /// Crossings are placed where interpolated density equals 127.5, between the highest air
        /// value 127 and Solid. Because of this, the two ends of a crossing edge always differ.
        /// </summary>
        internal const float Iso = Solid - 0.5f;
        /// <summary>
        /// One sample is 0.125 m³, and Volume counts density 255 as one full sample.
        /// </summary>
        internal const float SampleVolume = Voxel * Voxel * Voxel;

        // The distance over which a brush's density ramps from 0 to 255.
        internal const float Ramp = 1f;

        /// <summary>
        /// UnderGround lowers the ground height to the level that caps added and smoothed snow.
        /// Protected raises it to the first height Melt may melt.
        /// </summary>
        internal const float UnderGround = 0.3f, Protected = 0.24999999f;

        // A pile is a cone meeting the ground in the radius, standing on a foot below it.
        internal const float PileWidth = 2f, PileFoot = 0.5f, Sqrt2 = 1.41421356f;
        /// <summary>
        /// P is the padded edge of 20 samples: two border samples on each side of the 16, indexed
        /// -2..17 through PIndex. Slope is how far Melt lets a sample rise above its lowest
        /// neighbour.
        /// </summary>
        internal const int Pad = 2, P = N + 2 * Pad, Slope = Solid - 1;
        /// <summary>
        /// Cells -1..15 on each axis carry mesh vertices, so there are at most 17³ = 4913. Each
        /// sample can emit three quads of six indices, which gives 4096 * 18 indices.
        /// </summary>
        internal const int CN = N + 1, MaxVerts = CN * CN * CN, MaxIndices = N * N * N * 3 * 6;

        // A smoothing stroke sharpens the blurred density toward the iso level by at most
        // MostSharpen, and less where the blurred slope is already steep.
        internal const float SmoothSlope = 127.5f, MostSharpen = 8f;
        /// <summary>
        /// The distance in metres along the flatten direction by which a column must reach below
        /// the plane before FillShows counts it.
        /// </summary>
        internal const float ShowsOver = 0.05f;
        /// <summary>
        /// The header holds 'S', 'D', Format, N, the sample spacing in centimetres, and then three
        /// 4-byte chunk coordinates: 5 + 12 = 17 bytes.
        /// </summary>
        internal const byte Format = 1;
        internal const int HeaderBytes = 17;

        /// <summary>
        /// A zone spans 8 chunks (64 m) per axis. MaxSteps caps the density one Melt call removes
        /// from a sample.
        /// </summary>
        internal const int ZoneChunks = 8, MaxSteps = 64;
        /// <summary>
        /// These are per-thread scratch grids of P³ ints for SmoothChanges, allocated once per
        /// thread and reused. A call reads back only the region it has just written, so values left
        /// by earlier calls are never used.
        /// </summary>
        [ThreadStatic] private static int[] s_blur0, s_blur1;

        /// <summary>
        /// Gives the chunk coordinate of a world position: -0.1 gives -1 and 8 gives 1.
        /// </summary>
        internal static int ChunkOf(float w) => (int)Math.Floor(w / ChunkSize);
        /// <summary>
        /// Zones are taken from chunk centres shifted by half a zone. Chunk 3 gives (24 + 4 + 32) /
        /// 64 = 0.94, so zone 0, while chunk 4 gives 68 / 64, so zone 1. Zone 0 therefore holds
        /// chunks -4..3.
        /// </summary>
        internal static int ZoneOf(int c) =>
            (int)Math.Floor((c * ChunkSize + ChunkSize / 2f + ZoneChunks * ChunkSize / 2f) / (ZoneChunks * ChunkSize));

        /// <summary>
        /// x varies fastest, then z, then y. SetChanges and ChangesInside undo this as x = i % N, z
        /// = (i / N) % N and y = i / (N * N).
        /// </summary>
        internal static int Index(int x, int y, int z) => x + N * (z + N * y);

        // The samples a chunk owns, inside the border the mesher and the smoothing pass read.
        internal static int PIndex(int x, int y, int z) => x + 2 + P * (z + 2 + P * (y + 2));
        /// <summary>
        /// Indexes cells -1..N-1 on each axis, the cells that Mesh gives vertices. The low corner
        /// of cell (x, y, z) is sample (x, y, z).
        /// </summary>
        private static int CIndex(int x, int y, int z) => (x + 1) + CN * ((z + 1) + CN * (y + 1));

        // Chunk coordinates packed as three 21-bit signed fields in a long.
        internal static long Key(int cx, int cy, int cz) =>
            ((long)(uint)(cx & 0x1FFFFF) << 42) | ((long)(uint)(cy & 0x1FFFFF) << 21) | (uint)(cz & 0x1FFFFF);

        /// <summary>
        /// Reverses Key by masking out and sign-extending each 21-bit field. Chunk -1, stored as
        /// 0x1FFFFF, comes back as -1, and only coordinates in -1048576..1048575 survive the round
        /// trip.
        /// </summary>
        internal static void Unkey(long k, out int cx, out int cy, out int cz)
        {
            cx = Sign21((int)((k >> 42) & 0x1FFFFF));
            cy = Sign21((int)((k >> 21) & 0x1FFFFF));
            cz = Sign21((int)(k & 0x1FFFFF));
        }

        /// <summary>
        /// When bit 20 is set the field is negative, and subtracting 2^21 restores it.
        /// </summary>
        private static int Sign21(int v) => (v & 0x100000) == 0 ? v : v - 0x200000;
        /// <summary>
        /// A summed density of 255 is one sample, or 0.125 m³, so a full chunk (4096 * 255) is 512
        /// m³.
        /// </summary>
        internal static float Volume(long densitySum) => densitySum / 255f * SampleVolume;

        /// <summary>
        /// Totals every byte, in the units that Volume converts to cubic metres.
        /// </summary>
        internal static long Sum(byte[] d)
        {
            long sum = 0;
            for (int i = 0; i < d.Length; i++) sum += d[i];
            return sum;
        }
        /// <summary>
        /// Returns the highest sample, or 0 for an all-air array.
        /// </summary>
        internal static int Max(byte[] d)
        {
            int max = 0;
            for (int i = 0; i < d.Length; i++) { if (d[i] > max) max = d[i]; }
            return max;
        }

        // True where no sample reaches solid - a chunk that has nothing to draw.
        internal static bool Empty(byte[] d)
        {
            // Partial samples below Solid don't count here, so a chunk can hold density and still
            // be Empty. Removable, by contrast, needs every byte to be zero.
            for (int i = 0; i < d.Length; i++) { if (d[i] >= Solid) return false; }
            return true;
        }

        // A round brush's density at a distance from its centre: full inside the radius,
        // fading to nothing over the ramp around it.
        internal static int BrushDensity(float dist, float radius, float strength) =>
            (int)(Clamp01(0.5f + (radius - dist) / Ramp) * Clamp01(strength) * 255f + 0.5f);

        /// <summary>
        /// These three ops only raise density and share Apply's add rule and Brush's ground cap.
        /// </summary>
        internal static bool IsAdd(VolumeOp op) =>
            op == VolumeOp.Add || op == VolumeOp.AddBox || op == VolumeOp.AddPile;
        /// <summary>
        /// These ops only lower density and share Apply's dig rule.
        /// </summary>
        internal static bool IsDig(VolumeOp op) =>
            op == VolumeOp.Dig || op == VolumeOp.Clear || op == VolumeOp.DigBox || op == VolumeOp.DigPile;
        /// <summary>
        /// These ops use the stroke's direction: Flatten for its plane, and the boxes for their
        /// turn about the vertical.
        /// </summary>
        internal static bool Directed(VolumeOp op) =>
            op == VolumeOp.Flatten || op == VolumeOp.AddBox || op == VolumeOp.DigBox;
        /// <summary>
        /// Relies on VolumeOp's declaration order: every value from Add through DigPile is accepted
        /// except Union.
        /// </summary>
        internal static bool Known(VolumeOp op) => op >= VolumeOp.Add && op <= VolumeOp.DigPile && op != VolumeOp.Union;
        /// <summary>
        /// Returns the half-size, in metres, of the region a stroke can touch sideways, below and
        /// above its centre. The extra Voxel covers the density ramp, which stays above zero until
        /// half a Ramp outside the surface.
        /// </summary>
        internal static void Extent(VolumeOp op, float r, out float side, out float down, out float up)
        {
            float v = Voxel;
            switch (op)
            {
                // A box reaches its half-edge vertically and the diagonal across its corner sideways.
                case VolumeOp.AddBox:
                case VolumeOp.DigBox:
                    side = r * Sqrt2 + v;
                    down = up = r + v;
                    break;
                // The pile stands r tall and its foot lies 0.5 r below the base. Its cone, 2r -
                // rho, sinks to that foot at rho = 2.5 r, which sets the side reach, and the
                // margin is scaled the same way.
                case VolumeOp.AddPile:
                    side = r * (PileWidth + 0.5f) + v * (PileWidth + 0.5f);
                    down = r * 0.5f + v;
                    up = r + v;
                    break;
                // Mirrors AddPile: the pile hangs r down and its foot rises 0.5 r.
                case VolumeOp.DigPile:
                    side = r * (PileWidth + 0.5f) + v * (PileWidth + 0.5f);
                    down = r + v;
                    up = r * 0.5f + v;
                    break;
                // Round brushes reach their radius in every direction.
                default:
                    side = down = up = r + v;
                    break;
            }
        }

        // Signed distance to a cube of half-edge r, turned about the vertical axis to (ax, az).
        internal static float BoxDistance(float dx, float dy, float dz, float r, float ax, float az)
        {
            // When (ax, az) has unit length, a and b are the offset in the box's turned frame. A
            // value of (1, 0) leaves x and z as they are.
            float a = dx * ax + dz * az;
            float b = dz * ax - dx * az;
            float qa = Math.Abs(a) - r, qy = Math.Abs(dy) - r, qb = Math.Abs(b) - r;
            float pa = qa > 0f ? qa : 0f, py = qy > 0f ? qy : 0f, pb = qb > 0f ? qb : 0f;
            // Outside the box, the distance is the length of the positive overshoots. Inside,
            // every q is negative and the largest is the distance to the nearest face, for example
            // -r at the centre.
            float m = Math.Max(qa, Math.Max(qy, qb));
            return (float)Math.Sqrt(pa * pa + py * py + pb * pb) + (m < 0f ? m : 0f);
        }

        // The pile's height over its base at horizontal distance rho: a rounded top out to
        // PileWidth * r, a straight cone past it. Also returns the slope there.
        internal static float PileTop(float rho, float r, out float slope)
        {
            // Inside flat the height is r(1 - t²)²: r at the centre, and zero with zero slope at
            // rho = 2r.
            float flat = PileWidth * r;
            if (rho < flat)
            {
                float t = rho / flat, f = 1f - t * t;
                // This is the derivative of r f² with respect to rho: 2 r f times -2t / flat.
                slope = -4f * r * t * f / flat;
                return r * f * f;
            }

            // Past flat the shape is a 45-degree cone that runs below the base and on toward the
            // foot.
            slope = -1f;
            return flat - rho;
        }

        // Approximate signed distance to the pile: the slope-normal rise above its top,
        // or the depth below its foot, whichever is larger.
        internal static float PileDistance(float dx, float dy, float dz, float r)
        {
            float s, slope;
            s = PileTop((float)Math.Sqrt(dx * dx + dz * dz), r, out slope);
            // Dividing the vertical gap by sqrt(1 + slope²) turns it into a distance roughly
            // normal to the surface. On the cone this is the gap over 1.414.
            float up = (dy - s) / (float)Math.Sqrt(1f + slope * slope);
            // This is positive below the foot at -0.5 r, and taking the larger value keeps the
            // shape between foot and top. For r = 1 at the centre with dy = 0: up = -1, down =
            // -0.5, so the result is -0.5.
            float down = -PileFoot * r - dy;
            return up > down ? up : down;
        }

        // A signed distance turned into a 0-255 density over the ramp.
        internal static int ShapeDensity(float d, float strength) =>
            (int)(Clamp01(0.5f - d / Ramp) * Clamp01(strength) * 255f + 0.5f);

        // One sample's brush density for any shape. Returns 0-255.
        internal static int BrushAt(VolumeOp op, float dx, float dy, float dz, float radius, float strength, float nx, float nz)
        {
            // Boxes and piles go through a signed distance and ShapeDensity, and every other op
            // uses the round brush. Either way, density is 128 where the distance to the surface
            // is zero.
            switch (op)
            {
                case VolumeOp.AddBox:
                case VolumeOp.DigBox:
                {
                    return ShapeDensity(BoxDistance(dx, dy, dz, radius, nx, nz), strength);
                }
                case VolumeOp.AddPile:
                {
                    return ShapeDensity(PileDistance(dx, dy, dz, radius), strength);
                }
                case VolumeOp.DigPile:
                {
                    // The mirror image: a pile hanging down from the surface.
                    return ShapeDensity(PileDistance(dx, -dy, dz, radius), strength);
                }
                default:
                {
                    return BrushDensity((float)Math.Sqrt(dx * dx + dy * dy + dz * dz), radius, strength);
                }
            }
        }

        // Applies a brush stroke to one chunk's samples.
        internal static long Brush(byte[] d, int cx, int cy, int cz, VolumeOp op,
            float bx, float by, float bz, float radius, float strength, GroundFn ground, bool write, ref SampleBox changed)
        {
            // The direction (0, 1, 0) makes the along value that Apply receives the plain height
            // above the brush centre. The added and removed counts are dropped.
            return Brush(d, cx, cy, cz, op, bx, by, bz, radius, strength, 0f, 1f, 0f, ground, write, ref changed, out long a, out long r);
        }

        // Metres per minute as density units per second.
        internal static float MeltUnits(float metresPerMinute) => metresPerMinute / 60f / Ramp * 255f;

        // Applies a brush stroke along the direction (nx, ny, nz) and returns the net change in
        // density; with write false it only counts what would change.
        internal static long Brush(byte[] d, int cx, int cy, int cz, VolumeOp op,
            float bx, float by, float bz, float radius, float strength,
            float nx, float ny, float nz, GroundFn ground, bool write, ref SampleBox changed, out long added, out long removed)
        {
            added = removed = 0;
            // Smooth needs the padded neighbours and goes through SmoothChanges instead. Smooth,
            // Union, and a zero or negative radius or strength all change nothing here.
            if (radius <= 0f || strength <= 0f || op == VolumeOp.Union) return 0;
            if (op == VolumeOp.Smooth) return 0;
            float ox = cx * ChunkSize, oy = cy * ChunkSize, oz = cz * ChunkSize;
            Extent(op, radius, out float across, out float below, out float above);
            // The sample range is clamped to the chunk, with the low edge rounded up and the high
            // edge down. For chunk 0, bx = 3 and across = 2.5, x0 = ceil(0.5 / 0.5) = 1 and x1 =
            // floor(5.5 / 0.5) = 11.
            int x0 = Math.Max(0, (int)Math.Ceiling((bx - across - ox) / Voxel));
            int x1 = Math.Min(N - 1, (int)Math.Floor((bx + across - ox) / Voxel));
            int y0 = Math.Max(0, (int)Math.Ceiling((by - below - oy) / Voxel));
            int y1 = Math.Min(N - 1, (int)Math.Floor((by + above - oy) / Voxel));
            int z0 = Math.Max(0, (int)Math.Ceiling((bz - across - oz) / Voxel));
            int z1 = Math.Min(N - 1, (int)Math.Floor((bz + across - oz) / Voxel));
            // The stroke misses this chunk.
            if (x0 > x1 || y0 > y1 || z0 > z1) return 0;
            // Only raising ops and Flatten look at the ground. Their level is the ground height
            // minus UnderGround, and Cut keeps added density under it.
            bool overGround = (IsAdd(op) || op == VolumeOp.Flatten) && ground != null;
            // These ops use the sphere directly, and the rest go through BrushAt for their shape.
            bool round = op == VolumeOp.Add || op == VolumeOp.Dig || op == VolumeOp.Clear || op == VolumeOp.Flatten;
            for (int z = z0; z <= z1; z++)
            {
                float gz = oz + z * Voxel, dz = gz - bz;
                for (int x = x0; x <= x1; x++)
                {
                    float gx = ox + x * Voxel, dx = gx - bx;
                    float level = float.NaN;
                    // When ground returns NaN, level is NaN too and the column is left uncapped,
                    // as if there were no ground.
                    if (overGround) level = ground(gx, gz) - UnderGround;
                    // Where the fill side of the flatten plane stays underground in this column,
                    // level becomes +infinity. floorAbove is then -infinity, and Apply treats
                    // Flatten there as a plain dig.
                    if (op == VolumeOp.Flatten && !float.IsNaN(level)
                        && !FillShows(dx, dz, by, across, nx, ny, nz, level + UnderGround)) level = float.PositiveInfinity;
                    for (int y = y0; y <= y1; y++)
                    {
                        float gy = oy + y * Voxel, dy = gy - by;
                        int s = round ? BrushDensity((float)Math.Sqrt(dx * dx + dy * dy + dz * dz), radius, strength)
                              : BrushAt(op, dx, dy, dz, radius, strength, nx, nz);
                        // The sample is outside the shape's ramp, so it doesn't change and Apply
                        // is not called.
                        if (s == 0) continue;
                        // The offset along the stroke direction, which Apply reads as the height
                        // above the Flatten plane.
                        float along = dx * nx + dy * ny + dz * nz;
                        // The sample's height above the capping level, or +infinity when there is
                        // none; Cut turns +infinity into no cap.
                        float floorAbove = float.IsNaN(level) ? float.PositiveInfinity : gy - level;
                        int i = Index(x, y, z);
                        int old = d[i], v = Apply(op, old, s, along, floorAbove);
                        // Unchanged samples neither count nor widen the changed box.
                        if (v == old) continue;
                        if (v > old) added += v - old; else removed += old - v;
                        // With write false the counts are still gathered, so a stroke's net change
                        // is known without touching d.
                        if (write) { d[i] = (byte)v; changed.Add(x, y, z); }
                    }
                }
            }
            // The result is positive when the stroke adds snow overall, and Volume turns it into
            // cubic metres.
            return added - removed;
        }

        // One sample's new density for a round brush at the given distance.
        internal static int EditValue(VolumeOp op, int old, float dist, float radius, float strength, float above, float floorAbove)
        {
            // Equivalent to Apply with a round brush's density taken from dist. above is passed
            // through as the Flatten plane offset.
            return Apply(op, old, BrushDensity(dist, radius, strength), above, floorAbove);
        }

        // One sample's new density for any shape at the given offset from the brush.
        internal static int PointValue(VolumeOp op, int old, float dx, float dy, float dz, float radius, float strength, float nx, float ny, float nz, float floorAbove)
        {
            // Smooth never changes a single point here; its values come only from SmoothChanges.
            if (op == VolumeOp.Smooth) return old;
            return Apply(op, old, BrushAt(op, dx, dy, dz, radius, strength, nx, nz), dx * nx + dy * ny + dz * nz, floorAbove);
        }

        // A sample's new density from its old one and the brush density s there.
        internal static int Apply(VolumeOp op, int old, int s, float above, float floorAbove)
        {
            // A brush density of zero means the sample is outside the shape, and it keeps its
            // value for every op.
            if (s == 0) return old;
            switch (op)
            {
                case VolumeOp.Add:
                case VolumeOp.AddBox:
                case VolumeOp.AddPile:
                {
                    // Adding only raises a sample toward the brush density, capped by Cut near the
                    // ground. With s = 200 at floorAbove = -0.2, Cut gives 77, so an old 50
                    // becomes 77 and an old 90 stays 90.
                    int capped = Math.Min(s, Cut(floorAbove));
                    // At half a Ramp or more below the level the cap is zero, and nothing is
                    // added.
                    if (capped == 0) return old;
                    return old <= capped ? capped : old;
                }
                case VolumeOp.Dig:
                case VolumeOp.Clear:
                case VolumeOp.DigBox:
                case VolumeOp.DigPile:
                {
                    // Digging lowers the sample to at most 255 - s and clears anything left under
                    // Solid. With s = 100 a 200 becomes 155, but s = 150 takes any sample to 0,
                    // because 105 is air.
                    int v = old < 255 - s ? old : 255 - s;
                    return v >= Solid ? v : 0;
                }
                case VolumeOp.Flatten:
                {
                    float plane = above;
                    // Brush passes -infinity where the fill side doesn't show above ground, and
                    // Flatten then only digs.
                    if (float.IsNegativeInfinity(floorAbove))
                    {
                        int v = old < 255 - s ? old : 255 - s;
                        return v >= Solid ? v : 0;
                    }
                    // cover is the plane's own density: 255 half a Ramp below it, 128 on it, and 0
                    // half a Ramp above.
                    int cover = PlaneDensity(plane);
                    int sLevel = Math.Min(Math.Min(s, cover), Cut(floorAbove));
                    int lift = Math.Max(255 - s, cover);
                    // The old value is clamped between a floor (brush, plane and ground cap) and a
                    // ceiling (the plane, or what the brush leaves). At full strength on the plane
                    // both are 128, so the sample lands there whatever it held before.
                    int flattened = old < sLevel ? sLevel : old > lift ? lift : old;
                    // Well above the plane, partial leftovers under Solid are cleared rather than
                    // kept.
                    if (cover == 0 && flattened < Solid) flattened = 0;
                    return flattened;
                }
                default:
                    // Any other op leaves the sample unchanged.
                    return old;
            }
        }

        // A smoothing stroke's changes, each as the sample index with its new byte in bits 16-23:
        // the padded samples are blurred with a separable 1-2-1 kernel, sharpened back toward the
        // iso level, and each sample moves toward that by the brush's weight.
        internal static int[] SmoothChanges(byte[] pad, int cx, int cy, int cz,
            float bx, float by, float bz, float radius, float strength, GroundFn ground,
            out long added, out long removed)
        {
            added = 0;
            removed = 0;
            float ox = cx * ChunkSize, oy = cy * ChunkSize, oz = cz * ChunkSize;
            // The reach is the radius plus half a Ramp, the distance at which BrushDensity falls
            // to zero.
            float reach = radius + 0.5f;
            int x0 = Math.Max(0, (int)Math.Ceiling((bx - reach - ox) / Voxel));
            int x1 = Math.Min(N - 1, (int)Math.Floor((bx + reach - ox) / Voxel));
            int y0 = Math.Max(0, (int)Math.Ceiling((by - reach - oy) / Voxel));
            int y1 = Math.Min(N - 1, (int)Math.Floor((by + reach - oy) / Voxel));
            int z0 = Math.Max(0, (int)Math.Ceiling((bz - reach - oz) / Voxel));
            int z1 = Math.Min(N - 1, (int)Math.Floor((bz + reach - oz) / Voxel));
            // When nothing is in range or strength is not positive, an empty array is returned,
            // which SetChanges applies as no change.
            if (x0 > x1 || y0 > y1 || z0 > z1 || strength <= 0f) return new int[0];

            // Where every sample around the box is the same all-air or all-solid value,
            // smoothing changes nothing.
            bool blurChanges = false;
            // Scans the box grown by one sample. Every value must equal the first in-box sample
            // and be 0 or 255. The inner break leaves only the x loop, and the outer conditions
            // stop the rest.
            for (int ay = y0 - 1; ay <= y1 + 1 && !blurChanges; ay++)
            {
                for (int az = z0 - 1; az <= z1 + 1 && !blurChanges; az++)
                {
                    for (int ax = x0 - 1; ax <= x1 + 1; ax++)
                    {
                        int v = pad[PIndex(ax, ay, az)];
                        if (v == pad[PIndex(x0, y0, z0)] && (v == 0 || v == 255)) continue;
                        blurChanges = true;
                        break;
                    }
                }
            }

            // Uniform air or uniform full snow blurs to itself, so the blur passes are skipped.
            if (!blurChanges) return new int[0];

            // The first call on a thread allocates the scratch grids.
            if (s_blur0 == null)
            {
                s_blur0 = new int[P * P * P];
                s_blur1 = new int[P * P * P];
            }
            int[] blur = s_blur0, tmp = s_blur1;

            // Blurred along x, then y, then z; every value ends up 64 times the weighted mean.
            for (int y = y0 - 2; y <= y1 + 2; y++)
                for (int z = z0 - 2; z <= z1 + 2; z++)
                    for (int x = x0 - 1; x <= x1 + 1; x++)
                        blur[PIndex(x, y, z)] = pad[PIndex(x - 1, y, z)] + 2 * pad[PIndex(x, y, z)] + pad[PIndex(x + 1, y, z)];
            // Each pass covers only what the next one reads. The x pass spans two extra samples in
            // y and z, and the later passes narrow to one. Reads stay inside the padded grid,
            // because x0 - 2 is at least -2.
            for (int y = y0 - 1; y <= y1 + 1; y++)
                for (int z = z0 - 2; z <= z1 + 2; z++)
                    for (int x = x0 - 1; x <= x1 + 1; x++)
                        tmp[PIndex(x, y, z)] = blur[PIndex(x, y - 1, z)] + 2 * blur[PIndex(x, y, z)] + blur[PIndex(x, y + 1, z)];
            // After the z pass, each value is 4 * 4 * 4 = 64 times the mean over the box plus one
            // sample, which is where Steeper reads.
            for (int y = y0 - 1; y <= y1 + 1; y++)
                for (int z = z0 - 1; z <= z1 + 1; z++)
                    for (int x = x0 - 1; x <= x1 + 1; x++)
                        blur[PIndex(x, y, z)] = tmp[PIndex(x, y, z - 1)] + 2 * tmp[PIndex(x, y, z)] + tmp[PIndex(x, y, z + 1)];

            // strength is clamped to 0..1 and scales every sample's move.
            float weight = Clamp01(strength);
            var changes = new List<int>();
            for (int z = z0; z <= z1; z++)
            {
                float gz = oz + z * Voxel, dz = gz - bz;
                for (int x = x0; x <= x1; x++)
                {
                    float gx = ox + x * Voxel, dx = gx - bx;
                    float level = ground != null ? ground(gx, gz) - UnderGround : float.NaN;
                    for (int y = y0; y <= y1; y++)
                    {
                        float gy = oy + y * Voxel, dy = gy - by;
                        // The brush's own falloff, at full strength, weights each sample's move.
                        int s = BrushDensity((float)Math.Sqrt(dx * dx + dy * dy + dz * dz), radius, 1f);
                        if (s == 0) continue;
                        int pi = PIndex(x, y, z);
                        int old = pad[pi];
                        // Index steps in the padded layout: 1 is x, P is z, and P * P is y.
                        float sx = Steeper(blur, pi, 1);
                        float sy = Steeper(blur, pi, P * P);
                        float sz = Steeper(blur, pi, P);
                        // Slope in density per sample, taken from the steeper side on each axis.
                        float slope = (float)Math.Sqrt(sx * sx + sy * sy + sz * sz) / 64f;
                        // gain * slope never exceeds 127.5, so the sharpened profile reaches 0 or
                        // 255 about one sample from the iso level. A mean of 140 with slope 10
                        // gives gain 8 and target 227.5, while slope 63.75 gives gain 2 and target
                        // 152.5.
                        float gain = slope > SmoothSlope / MostSharpen ? SmoothSlope / slope : MostSharpen;
                        float target = SmoothSlope + (blur[pi] / 64f - SmoothSlope) * gain;
                        if (target < 0f) target = 0f;
                        else if (target > 255f) target = 255f;
                        // Moves old toward target by the brush weight, rounded to nearest. With
                        // target 227.5, old 100, s = 255 and weight 0.5, the result is 100 +
                        // floor(64.25) = 164.
                        int v = old + (int)Math.Floor((target - old) * (s / 255f * weight) + 0.5f);
                        if (v < 0) v = 0;
                        else if (v > 255) v = 255;
                        // The ground caps only rises, and the cap never pushes a sample below its
                        // old value.
                        if (v > old && !float.IsNaN(level))
                        {
                            int cap = Cut(gy - level);
                            if (v > cap) v = Math.Max(old, cap);
                        }
                        if (v == old) continue;
                        if (v > old) added += v - old; else removed += old - v;
                        // Packs the index in bits 0-15 and the new value in bits 16-23, the form
                        // SetChanges reads.
                        changes.Add(Index(x, y, z) | (v << 16));
                    }
                }
            }
            return changes.ToArray();
        }

        // The larger of the differences to the two neighbours step apart.
        private static float Steeper(int[] a, int i, int step)
        {
            // Both neighbours must lie inside the freshly blurred region, which holds for samples
            // of the chunk itself.
            int back = Math.Abs(a[i] - a[i - step]);
            int ahead = Math.Abs(a[i + step] - a[i]);
            return back > ahead ? back : ahead;
        }

        /// <summary>
        /// Applies a packed change list to d, or only counts it; a null list changes nothing. The
        /// added and removed totals are measured against d's current values, not the values the
        /// list was built from.
        /// </summary>
        internal static long SetChanges(byte[] d, int[]? changes, bool write, ref SampleBox changed, out long added, out long removed)
        {
            added = 0;
            removed = 0;
            if (changes == null) return 0;
            foreach (int enc in changes)
            {
                int i = enc & 0xFFFF, v = (enc >> 16) & 0xFF, old = d[i];
                if (v == old) continue;
                if (v > old) added += v - old; else removed += old - v;
                // Decodes the index back to x, y and z to widen the changed box.
                if (write) { d[i] = (byte)v; changed.Add(i % N, i / (N * N), (i / N) % N); }
            }
            return added - removed;
        }
        /// <summary>
        /// True when every packed change lies inside the chunk and within radius + 0.5 (plus a
        /// small tolerance) of the brush centre; an empty list passes. Only the indices are
        /// checked, not the new values.
        /// </summary>
        internal static bool ChangesInside(int[] changes, int cx, int cy, int cz,
            float bx, float by, float bz, float radius)
        {
            float reach2 = (radius + 0.5f + 0.001f) * (radius + 0.5f + 0.001f);
            foreach (int enc in changes)
            {
                int i = enc & 0xFFFF;
                if (i >= Count) return false;
                float wx = cx * ChunkSize + (i % N) * Voxel - bx;
                float wy = cy * ChunkSize + (i / (N * N)) * Voxel - by;
                float wz = cz * ChunkSize + ((i / N) % N) * Voxel - bz;
                if (wx * wx + wy * wy + wz * wz > reach2) return false;
            }
            return true;
        }

        // The changes an add would make with its shape standing on each column's own fallen
        // surface, gathered without touching the map.
        internal static int[]? SettledChanges(byte[] d, int cx, int cy, int cz, VolumeOp op,
            float bx, float by, float bz, float radius, float fx, float fz, Func<int,int,float> fall,
            float mostFall, GroundFn ground, out long added, out long removed)
        {
            added = 0; removed = 0;
            float ox = cx * ChunkSize, oy = cy * ChunkSize, oz = cz * ChunkSize;
            Extent(op, radius, out float sideX, out float downY, out float upY);
            int x0 = Math.Max(0, (int)Math.Ceiling((bx - sideX - ox) / Voxel)), x1 = Math.Min(N - 1, (int)Math.Floor((bx + sideX - ox) / Voxel));
            // The lower bound is extended by mostFall, the furthest any column's surface may lie
            // below by.
            int y0 = Math.Max(0, (int)Math.Ceiling((by - downY - mostFall - oy) / Voxel)), y1 = Math.Min(N - 1, (int)Math.Floor((by + upY - oy) / Voxel));
            int z0 = Math.Max(0, (int)Math.Ceiling((bz - sideX - oz) / Voxel)), z1 = Math.Min(N - 1, (int)Math.Floor((bz + sideX - oz) / Voxel));
            var changes = new List<int>();
            // Only adds settle. Other ops, like a box that misses the chunk, get an empty array
            // and never null.
            if (x0 > x1 || y0 > y1 || z0 > z1 || !IsAdd(op)) return changes.ToArray();
            for (int z = z0; z <= z1; z++)
            {
                float gz = oz + z * Voxel, dz = gz - bz;
                for (int x = x0; x <= x1; x++)
                {
                    float gx = ox + x * Voxel, dx = gx - bx;
                    // fall takes global sample columns and gives how far below by this column's
                    // surface lies. The shape is then evaluated with its base on that surface,
                    // column by column.
                    float surface = by - fall(cx * N + x, cz * N + z);
                    float level = ground != null ? ground(gx, gz) - UnderGround : float.NaN;

                    for (int y = y0; y <= y1; y++)
                    {
                        float gy = oy + y * Voxel;
                        // Evaluated at full strength, with fx and fz turning a box the same way nx
                        // and nz do in BrushAt.
                        int s = BrushAt(op, dx, gy - surface, dz, radius, 1f, fx, fz);
                        if (s == 0) continue;
                        int i = Index(x, y, z);
                        // above is 0 because adds ignore it, and the ground cap works as it does
                        // in Brush.
                        int old = d[i], v = Apply(op, old, s, 0f, float.IsNaN(level) ? float.PositiveInfinity : gy - level);
                        if (v == old) continue;
                        if (v > old) added += v - old; else removed += old - v;
                        changes.Add(i | (v << 16));
                    }
                }
            }
            return changes.ToArray();
        }

        // True where the part of the reach sphere above ground over this column lies
        // on the fill side of the flatten plane.
        internal static bool FillShows(float dx, float dz, float by, float reach, float nx, float ny, float nz, float groundY)
        {
            // Half the chord of the reach sphere through this column; the column gets none when it
            // misses the sphere.
            float drSq = reach * reach - dx * dx - dz * dz;
            if (drSq <= 0f) return false;
            float dr = (float)Math.Sqrt(drSq);
            // Only the part of the chord above groundY counts.
            float lo = Math.Max(groundY, by - dr), hi = by + dr;
            if (lo >= hi) return false;
            float u = dx * nx + dz * nz;
            // The along offset is u + (y - by) * ny, which is linear in y, so its smallest value
            // over the chord is at one end. With u = 0, ny = 1 and a chord from by - 1 to by + 1
            // over ground, the minimum is -1, below -0.05, so the fill shows.
            return Math.Min(u + (lo - by) * ny, u + (hi - by) * ny) < -ShowsOver;
        }
        /// <summary>
        /// Matches ShapeDensity at full strength: 0 at 0.5 m above the plane, 128 on it, and 255 at
        /// 0.5 m below.
        /// </summary>
        internal static int PlaneDensity(float above)
        { return (int)(Clamp01(0.5f - above / Ramp) * 255f + 0.5f); }
        /// <summary>
        /// The highest density allowed floorAbove metres above the capping level: 128 at the level,
        /// 255 from half a metre up, and 0 from half a metre down. +infinity means no cap.
        /// </summary>
        private static int Cut(float floorAbove) =>
            float.IsPositiveInfinity(floorAbove) ? 255
                : (int)(Clamp01(0.5f + floorAbove / Ramp) * 255f + 0.5f);

        // Folds another copy's samples into d wherever the other is higher.
        internal static long Merge(byte[] d, byte[] other, ref SampleBox changed)
        {
            // Only rises are taken, so the result is the per-sample maximum and the returned gain
            // is never negative.
            long gained = 0;
            for (int z = 0; z < N; z++)
            {
                for (int y = 0; y < N; y++)
                {
                    for (int x = 0; x < N; x++)
                    {
                        int i = Index(x, y, z);
                        if (other[i] > d[i])
                        {
                            gained += other[i] - d[i];
                            d[i] = other[i];
                            changed.Add(x, y, z);
                        }
                    }
                }
            }
            return gained;
        }

        // True where the chunk holds no snow at all.
        internal static bool Removable(byte[] d)
        {
            // Stricter than Empty, since a single partial sample keeps the chunk.
            foreach (byte v in d) if (v != 0) return false;
            return true;
        }

        /// <summary>
        /// Builds the box around every sample where the two arrays differ; when they are equal it
        /// stays the default box.
        /// </summary>
        internal static SampleBox Diff(byte[] a, byte[] b)
        {
            SampleBox box = default;
            for (int z = 0; z < N; z++) { for (int y = 0; y < N; y++) { for (int x = 0; x < N; x++) { int i = Index(x, y, z); if (a[i] != b[i]) box.Add(x, y, z); } } }
            return box;
        }

        // Calls each with the chunk offsets (-1..1) whose meshes a change in box can reach.
        internal static void Touched(SampleBox box, Action<int, int, int> each)
        {
            // Nothing changed, so no calls are made.
            if (!box.Any) return;
            // Neighbours hold two of this chunk's samples in their padded border, so a change at
            // index 0-1 or 14-15 reaches them. The offsets include (0, 0, 0), and a box touching
            // every face makes 27 calls.
            int ax0 = box.X0 <= 1 ? -1 : 0, ax1 = box.X1 >= N - 2 ? 1 : 0;
            int ay0 = box.Y0 <= 1 ? -1 : 0, ay1 = box.Y1 >= N - 2 ? 1 : 0;
            int az0 = box.Z0 <= 1 ? -1 : 0, az1 = box.Z1 >= N - 2 ? 1 : 0;
            for (int y = ay0; y <= ay1; y++) for (int z = az0; z <= az1; z++) for (int x = ax0; x <= ax1; x++) each(x, y, z);
        }

        // Melts the chunk by amount: every partly filled sample clear of the protected depth
        // over the ground loses density, then each sample is held to at most Slope above the
        // lowest of its six neighbours, and thin snow at the ground is cleared.
        internal static long Melt(byte[] d, byte[] pad, int cx, int cy, int cz, int amount,
            Func<int, int, int, bool>? melts, GroundFn? ground, ref SampleBox changed)
        {
            // amount is held to 0..64, and zero returns at once without touching d.
            amount = Math.Min(Math.Max(amount, 0), MaxSteps);
            if (amount == 0) return 0;
            float ox = cx * ChunkSize, oy = cy * ChunkSize, oz = cz * ChunkSize;
            var firstAbove = new int[(N + 2) * (N + 2)]; // per column: first sample above the protected depth
            // The table has a one-column border, so Around can look up neighbour columns at -1 and
            // N.
            for (int j = -1; j <= N; j++) for (int i = -1; i <= N; i++)
            {
                int first = -2;
                // Without ground, or where it returns NaN, first stays at -2, below every sample,
                // so nothing is protected.
                if (ground != null) { float g = ground(ox + i * Voxel, oz + j * Voxel); if (!float.IsNaN(g)) first = (int)Math.Ceiling((g + Protected - oy) / Voxel); }
                firstAbove[i + 1 + (N + 2) * (j + 1)] = first;
            }

            // Pass 1 works on a copy, so pass 2 can compare against the untouched d. Pass 2 also
            // reads neighbours that are all at the same stage, whatever order the loop visits
            // them.
            var source = new byte[Count];
            Array.Copy(d, source, Count);
            // Pass 1: the melt itself.
            for (int y = 0; y < N; y++) for (int z = 0; z < N; z++) for (int x = 0; x < N; x++)
            {
                int i = Index(x, y, z), v = source[i];
                // Only partly filled samples melt; full 255 samples and air wait for pass 2.
                if (v == 0 || v == 255) continue;
                if (y < firstAbove[(x + 1) + (N + 2) * (z + 1)]) continue;
                if (melts != null && !melts(x, y, z)) continue;
                // For example, 140 melted by 20 becomes 120, which is now air.
                source[i] = (byte)Math.Max(0, v - amount);
            }

            // Pass 2: the angle of repose.
            long net = 0;
            for (int y = 0; y < N; y++)
                for (int z = 0; z < N; z++)
                    for (int x = 0; x < N; x++)
                    {
                        int i = Index(x, y, z), v = source[i];
                        // Samples that the melts filter refuses keep their pass-1 value, which
                        // equals their value in d.
                        if (v != 0 && (melts == null || melts(x, y, z)))
                        {
                            int reach = 255;
                            reach = Math.Min(reach, Around(source, pad, firstAbove, x - 1, y, z));
                            reach = Math.Min(reach, Around(source, pad, firstAbove, x + 1, y, z));
                            reach = Math.Min(reach, Around(source, pad, firstAbove, x, y - 1, z));
                            // The sample above counts even under the protected depth, because up
                            // makes Around skip the full-count rule for it.
                            int above = Around(source, pad, firstAbove, x, y + 1, z, true);
                            reach = Math.Min(reach, above);
                            reach = Math.Min(reach, Around(source, pad, firstAbove, x, y, z - 1));
                            reach = Math.Min(reach, Around(source, pad, firstAbove, x, y, z + 1));
                            // A sample is held to 127 above its lowest neighbour. Next to air a
                            // full 255 falls to 127 and is no longer solid, and with a lowest
                            // neighbour of 40 the cap is 167.
                            if (v > reach + Slope) v = reach + Slope;
                            // Under the protected depth, a sample left below Solid is cleared if
                            // it lost density or has air directly above it.
                            if (v < Solid && (v < d[i] || above == 0) && y < firstAbove[(x + 1) + (N + 2) * (z + 1)]) v = 0;
                        }
                        // The net change covers both passes and is negative when snow melts.
                        if (v != d[i]) { net += v - d[i]; d[i] = (byte)v; changed.Add(x, y, z); }
                    }
            return net;
        }

        // A neighbour's sample for the angle of repose, read across chunk faces from pad;
        // below the protected depth it counts as full.
        private static int Around(byte[] a, byte[] pad, int[] firstAbove, int x, int y, int z, bool up = false)
        {
            // Below the protected depth a neighbour counts as full, so buried samples never lower
            // the cap.
            if (!up && y < firstAbove[(x + 1) + (N + 2) * (z + 1)]) return 255;
            // Inside the chunk, the pass-1 values are read.
            if (x >= 0 && x < N && y >= 0 && y < N && z >= 0 && z < N) return a[Index(x, y, z)];
            // Without a padded copy, neighbours across a face count as air.
            if (pad == null) return 0;
            return pad[PIndex(x, y, z)];
        }

        // Copies the border of the neighbour at offset (dx, dy, dz) into pad, or clears it
        // when src is null.
        internal static void Gather(byte[] src, int dx, int dy, int dz, byte[] pad)
        {
            // Each offset picks the two border layers on that side (-2..-1 or N..N+1), or the full
            // 0..N-1 span. Index(x - dx * N, …) maps them into the neighbour, so x = -2 with dx =
            // -1 reads its x = 14. Offset (0, 0, 0) copies the chunk itself, so all 27 offsets
            // together fill the whole pad.
            int x0 = dx < 0 ? -2 : dx > 0 ? N : 0, x1 = dx < 0 ? -1 : dx > 0 ? N + 1 : N - 1;
            int y0 = dy < 0 ? -2 : dy > 0 ? N : 0, y1 = dy < 0 ? -1 : dy > 0 ? N + 1 : N - 1;
            int z0 = dz < 0 ? -2 : dz > 0 ? N : 0, z1 = dz < 0 ? -1 : dz > 0 ? N + 1 : N - 1;
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        pad[PIndex(x, y, z)] = src == null ? (byte)0 : src[Index(x - dx * N, y - dy * N, z - dz * N)];
        }

        // Builds the chunk's surface from the padded samples: one vertex per cell the iso
        // surface crosses, at the mean of its edge crossings, and one quad per sample face
        // between solid and air.
        internal static void Mesh(byte[] pad, float uvOx, float uvOy, float uvOz, float uvScale, SnowMeshBuffers b)
        {
            // Cells without a vertex stay at -1, which makes Quad skip them.
            int[] cellVert = b.CellVert;
            for (int i = 0; i < cellVert.Length; i++) cellVert[i] = -1;
            b.Verts = 0;
            b.Indices = 0;
            var corner = new float[8];
            var gradX = new float[8];
            var gradY = new float[8];
            var gradZ = new float[8];
            // Cells run from -1 to N-1. Each reads corners up to N and gradients one sample
            // further, so the whole pad, -2..N+1, is needed.
            for (int y = -1; y < N; y++)
            {
                for (int z = -1; z < N; z++)
                {
                    for (int x = -1; x < N; x++)
                    {
                        int mask = 0;
                        for (int c = 0; c < 8; c++)
                        {
                            // For corner c, bit 0 adds x, bit 1 adds y and bit 2 adds z, matching
                            // EdgeA and EdgeB.
                            int v = pad[PIndex(x + (c & 1), y + ((c >> 1) & 1), z + ((c >> 2) & 1))];
                            corner[c] = v;
                            if (v >= Solid) mask |= 1 << c;
                        }
                        // The cell is all air or all solid, so the surface doesn't cross it.
                        if (mask == 0 || mask == 255) continue;

                        float sumX = 0f, sumY = 0f, sumZ = 0f;
                        int crossings = 0;
                        for (int e = 0; e < 12; e++)
                        {
                            int ca = EdgeA[e], cb = EdgeB[e];
                            bool inA = (mask & (1 << ca)) != 0;
                            bool inB = (mask & (1 << cb)) != 0;
                            if (inA == inB) continue;
                            // One end is at least 128 and the other below, so t lies between 0 and
                            // 1 and the divisor is never zero. Corners 100 and 200 give t = 0.275.
                            float t = (Iso - corner[ca]) / (corner[cb] - corner[ca]);
                            sumX += (ca & 1) + t * ((cb & 1) - (ca & 1));
                            sumY += ((ca >> 1) & 1) + t * (((cb >> 1) & 1) - ((ca >> 1) & 1));
                            sumZ += ((ca >> 2) & 1) + t * (((cb >> 2) & 1) - ((ca >> 2) & 1));
                            crossings++;
                        }
                        // A mixed mask always has at least one crossing edge, so crossings is at
                        // least one. The vertex is in cell-local units from 0 to 1.
                        float px = sumX / crossings, py = sumY / crossings, pz = sumZ / crossings;

                        for (int c = 0; c < 8; c++)
                        {
                            int sx = x + (c & 1), sy = y + ((c >> 1) & 1), sz = z + ((c >> 2) & 1);
                            // Central differences at each corner, where density rises into the
                            // snow.
                            gradX[c] = pad[PIndex(sx + 1, sy, sz)] - pad[PIndex(sx - 1, sy, sz)];
                            gradY[c] = pad[PIndex(sx, sy + 1, sz)] - pad[PIndex(sx, sy - 1, sz)];
                            gradZ[c] = pad[PIndex(sx, sy, sz + 1)] - pad[PIndex(sx, sy, sz - 1)];
                        }
                        float nx = 0f, ny = 0f, nz = 0f;
                        for (int c = 0; c < 8; c++)
                        {
                            float w = ((c & 1) != 0 ? px : 1f - px) * (((c >> 1) & 1) != 0 ? py : 1f - py) * (((c >> 2) & 1) != 0 ? pz : 1f - pz);
                            // The gradient is interpolated trilinearly at the vertex and negated,
                            // so the normal points from snow toward air.
                            nx -= gradX[c] * w;
                            ny -= gradY[c] * w;
                            nz -= gradZ[c] * w;
                        }
                        float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                        // The density around the vertex is flat, so the normal is set straight up.
                        if (len < 1e-06f) { nx = 0f; ny = 1f; nz = 0f; }
                        else { nx /= len; ny /= len; nz /= len; }

                        int vi = b.Verts++;
                        // The position is chunk-local. Cells at -1 put vertices up to half a metre
                        // before the chunk origin on that axis.
                        float lx = (x + px) * Voxel, ly = (y + py) * Voxel, lz = (z + pz) * Voxel;
                        b.Pos[vi * 3] = lx;
                        b.Pos[vi * 3 + 1] = ly;
                        b.Pos[vi * 3 + 2] = lz;
                        b.Nrm[vi * 3] = nx;
                        b.Nrm[vi * 3 + 1] = ny;
                        b.Nrm[vi * 3 + 2] = nz;

                        // Planar UVs along the normal's dominant axis.
                        float ax = Math.Abs(nx), ay = Math.Abs(ny), az = Math.Abs(nz);
                        float wx = uvOx + lx, wy = uvOy + ly, wz = uvOz + lz;
                        // Ties go first to the top-down x-z projection, then to the z-y one.
                        if (ay >= ax && ay >= az)
                        {
                            b.Uv[vi * 2] = wx * uvScale;
                            b.Uv[vi * 2 + 1] = wz * uvScale;
                        }
                        else if (ax >= az)
                        {
                            b.Uv[vi * 2] = wz * uvScale;
                            b.Uv[vi * 2 + 1] = wy * uvScale;
                        }
                        else
                        {
                            b.Uv[vi * 2] = wx * uvScale;
                            b.Uv[vi * 2 + 1] = wy * uvScale;
                        }
                        cellVert[CIndex(x, y, z)] = vi;
                    }
                }
            }

            // Each sample makes the faces toward its +x, +y and +z neighbours. Faces toward -1
            // come from the neighbouring chunk's sample N-1, so each face across a seam is made
            // once.
            for (int y = 0; y < N; y++)
            {
                for (int z = 0; z < N; z++)
                {
                    for (int x = 0; x < N; x++)
                    {
                        bool inside = pad[PIndex(x, y, z)] >= Solid;
                        // These are the four cells around the edge between the two samples, and
                        // inside picks the winding. The y face lists its cells in x-z order, the
                        // reverse of the cyclic order the x and z faces follow, so it passes
                        // !inside.
                        if ((pad[PIndex(x + 1, y, z)] >= Solid) != inside)
                            Quad(b, cellVert[CIndex(x, y - 1, z - 1)], cellVert[CIndex(x, y, z - 1)], cellVert[CIndex(x, y, z)], cellVert[CIndex(x, y - 1, z)], inside);
                        if ((pad[PIndex(x, y + 1, z)] >= Solid) != inside)
                            Quad(b, cellVert[CIndex(x - 1, y, z - 1)], cellVert[CIndex(x, y, z - 1)], cellVert[CIndex(x, y, z)], cellVert[CIndex(x - 1, y, z)], !inside);
                        if ((pad[PIndex(x, y, z + 1)] >= Solid) != inside)
                            Quad(b, cellVert[CIndex(x - 1, y - 1, z)], cellVert[CIndex(x, y - 1, z)], cellVert[CIndex(x, y, z)], cellVert[CIndex(x - 1, y, z)], inside);
                    }
                }
            }
        }

        // Two triangles split along the shorter diagonal; skipped where a corner has no vertex.
        private static void Quad(SnowMeshBuffers b, int v0, int v1, int v2, int v3, bool forward)
        {
            if (v0 < 0 || v1 < 0 || v2 < 0 || v3 < 0) return;
            // Swapping v1 and v3 reverses the winding.
            if (!forward)
            {
                int t = v1;
                v1 = v3;
                v3 = t;
            }
            float[] pos = b.Pos;
            float diag02 = Dist2(pos, v0, v2);
            float diag13 = Dist2(pos, v1, v3);
            int[] idx = b.Idx;
            int n = b.Indices;
            // Both splits keep the same winding: 0-1-2 with 0-2-3, or 1-2-3 with 1-3-0.
            if (diag02 <= diag13)
            {
                idx[n] = v0; idx[n + 1] = v1; idx[n + 2] = v2;
                idx[n + 3] = v0; idx[n + 4] = v2; idx[n + 5] = v3;
            }
            else
            {
                idx[n] = v1; idx[n + 1] = v2; idx[n + 2] = v3;
                idx[n + 3] = v1; idx[n + 4] = v3; idx[n + 5] = v0;
            }
            b.Indices = n + 6;
        }

        /// <summary>
        /// Squared distance between vertices i and j in the packed xyz array. It is only compared,
        /// so no root is taken.
        /// </summary>
        private static float Dist2(float[] p, int i, int j)
        {
            float dx = p[i * 3] - p[j * 3];
            float dy = p[i * 3 + 1] - p[j * 3 + 1];
            float dz = p[i * 3 + 2] - p[j * 3 + 2];
            return dx * dx + dy * dy + dz * dz;
        }

        // A chunk as a header and run-length coded samples: runs of three or more equal
        // bytes as (length << 1, byte), everything else as (length << 1 | 1, bytes).
        internal static byte[] Encode(byte[] d, int cx, int cy, int cz)
        {
            var o = new System.IO.MemoryStream(256);
            o.WriteByte((byte)'S'); o.WriteByte((byte)'D'); o.WriteByte(Format);
            // N and the spacing in centimetres (50) let Decode refuse a grid it can't read.
            o.WriteByte((byte)N); o.WriteByte((byte)Math.Round(Voxel * 100d));
            // Chunk coordinates are written as four bytes each, low byte first.
            WriteInt(o, cx); WriteInt(o, cy); WriteInt(o, cz);
            for (int i = 0; i < Count; )
            {
                int n = 1;
                while (i + n < Count && d[i + n] == d[i]) n++;
                // A run header is even, so ten zero bytes become header 20 followed by byte 0.
                if (n >= 3) { WriteVar(o, (uint)(n << 1)); o.WriteByte(d[i]); i += n; continue; }
                // Literal bytes continue until three equal bytes begin. At least one byte is
                // always taken, because the run test above failed. The bytes 5 5 7 7 7 become
                // header 5, bytes 5 5, then header 6 and byte 7.
                int start = i, lit = 0;
                while (i < Count)
                {
                    if (i + 2 < Count && d[i] == d[i + 1] && d[i] == d[i + 2]) break;
                    i++; lit++;
                }
                // The largest header, 8193, fits in two varint bytes.
                WriteVar(o, (uint)((lit << 1) | 1)); o.Write(d, start, lit);
            }
            return o.ToArray();
        }

        internal static bool Decode(byte[] blob, byte[] d, out int cx, out int cy, out int cz, out string? problem)
        {
            // d is cleared first and again on every failure, so a false return leaves it all air.
            cx = cy = cz = 0;
            Array.Clear(d, 0, Count);
            if (blob == null || blob.Length < HeaderBytes) { problem = "too short"; return false; }
            if (blob[0] != 'S' || blob[1] != 'D') { problem = "not snow data"; return false; }
            if (blob[2] != Format) { problem = "format " + blob[2] + " (this version reads " + Format + ")"; return false; }
            if (blob[3] != N || blob[4] != (byte)Math.Round(Voxel * 100d)) { problem = "grid " + blob[3] + " samples of " + blob[4] + " cm"; return false; }
            // The coordinates are read in the order Encode wrote them.
            cx = ReadInt(blob, 5); cy = ReadInt(blob, 9); cz = ReadInt(blob, 13);
            int p = HeaderBytes, i = 0;
            while (i < Count)
            {
                if (!ReadVar(blob, ref p, out uint header)) { problem = "cut short at sample " + i; Array.Clear(d, 0, Count); return false; }
                int len = (int)(header >> 1);
                // A zero length, or a run past sample 4096, is refused, so each step advances and
                // stays inside d.
                if (len <= 0 || len > Count - i) { problem = "bad run at sample " + i; Array.Clear(d, 0, Count); return false; }
                if ((header & 1) == 0)
                {
                    if (p >= blob.Length) { problem = "cut short at sample " + i; Array.Clear(d, 0, Count); return false; }
                    byte v = blob[p++];
                    for (int k = 0; k < len; k++) d[i + k] = v;
                }
                else
                {
                    if (p + len > blob.Length) { problem = "cut short at sample " + i; Array.Clear(d, 0, Count); return false; }
                    Array.Copy(blob, p, d, i, len); p += len;
                }
                i += len;
            }
            // Extra bytes after the last sample still count as success, with problem describing
            // them.
            problem = p == blob.Length ? null : (blob.Length - p) + " bytes left over";
            return true;
        }

        /// <summary>
        /// Writes a little-endian 32-bit value; ReadInt's top shift restores the sign on the way
        /// back.
        /// </summary>
        private static void WriteInt(Stream o, int v) { o.WriteByte((byte)v); o.WriteByte((byte)(v >> 8)); o.WriteByte((byte)(v >> 16)); o.WriteByte((byte)(v >> 24)); }
        private static int ReadInt(byte[] b, int p) => b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24);
        /// <summary>
        /// Seven bits go in each byte, low group first, with the high bit set on every byte but the
        /// last: 300 becomes 0xAC 0x02.
        /// </summary>
        private static void WriteVar(Stream o, uint v) { while (v >= 0x80) { o.WriteByte((byte)(v | 0x80)); v >>= 7; } o.WriteByte((byte)v); }
        private static bool ReadVar(byte[] b, ref int p, out uint v)
        {
            // Reads at most five bytes; running out of data, or a fifth byte with its high bit
            // still set, returns false.
            v = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                if (p >= b.Length) return false;
                byte x = b[p++];
                v |= (uint)(x & 0x7F) << shift;
                if ((x & 0x80) == 0) return true;
            }
            return false;
        }

        // Whole units to place (positive) or take back (negative) for a volume, carrying the
        // fraction in credit, which never goes below zero.
        internal static int Settle(float volume, float perCubicMetre, ref float credit)
        {
            // A negative volume gives a negative want, which raises credit and can hand units
            // back.
            float want = volume * Math.Max(0f, perCubicMetre);
            credit -= want;

            int placed = 0;
            if (credit < 0)
            {
                // When credit is below zero, enough whole units are placed to bring it back into
                // 0..1. Credit 0.4 with a want of 3 goes to -2.6, so 3 units are placed and 0.4 is
                // kept.
                placed = (int)Math.Ceiling(-credit - 0.0001f);
                credit += placed;
            }
            else if (credit >= 1)
            {
                // A full unit or more of credit is handed back: credit 2.9 returns -2 and keeps
                // 0.9.
                placed = -(int)Math.Floor(credit + 0.0001f);
                credit += placed;
            }
            // The 0.0001 slack can leave credit just under zero; -2.00005 places 2 and leaves
            // -0.00005, which is raised to 0.
            if (credit < 0) credit = 0;
            return placed;
        }

        // Where a solid-snow tool may be used, by what the user configured.
        internal static bool AllowedIn(SolidSnowPlaces rule, bool deepNorth, bool mountain)
        {
            // Any other rule value, Anywhere included, allows every place.
            switch (rule)
            {
                case SolidSnowPlaces.ColdBiomes: return deepNorth || mountain;
                case SolidSnowPlaces.DeepNorth: return deepNorth;
                default: return true; // Anywhere
            }
        }

        // The reason a solid-snow add is refused, or null when it may go ahead.
        internal static string? AddRefusal(bool shapingOn, bool allowedHere, string biome,
            bool characterInside, string who, bool pieceInside, bool snowOverPieces,
            int newChunks, int chunksInZone, int mostPerZone, int snowNeeded, int snowHave)
        {
            // The checks run in this order, and the first one that fails is reported.
            if (!shapingOn) return "Snow shaping is off";
            if (!allowedHere) return "Solid snow can't be piled up here (" + biome + ")";
            if (characterInside)
                return who == "You" ? "You are in the way" : (string.IsNullOrEmpty(who) ? "Someone" : who) + " is in the way";
            if (pieceInside && !snowOverPieces) return "A building piece is in the way";
            // The zone limit applies only when the add would create new chunks.
            if (newChunks > 0 && chunksInZone + newChunks > mostPerZone)
                return "Too much solid snow in this area already (" + chunksInZone + " of " + mostPerZone + " snow chunks)";
            if (snowNeeded > snowHave) return "Not enough Snow: " + snowNeeded + " needed, you have " + snowHave;
            return null;
        }

        internal static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;

        // The twelve cell edges as pairs of corner numbers (bit 0 x, bit 1 y, bit 2 z).
        private static readonly int[] EdgeA = { 0, 2, 4, 6, 0, 1, 4, 5, 0, 1, 2, 3 };
        /// <summary>
        /// Edges 0-3 run along x, 4-7 along y and 8-11 along z, and the corners of each pair differ
        /// in exactly one bit.
        /// </summary>
        private static readonly int[] EdgeB = { 1, 3, 5, 7, 2, 3, 6, 7, 4, 5, 6, 7 };

        /// <summary>
        /// Returns the ground height at world x and z. A NaN result leaves brush strokes uncapped
        /// and Melt unprotected in that column.
        /// </summary>
        internal delegate float GroundFn(float x, float z);
    }
}
