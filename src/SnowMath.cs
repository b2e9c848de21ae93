using System;
using System.Collections.Generic;
using UnityEngine;

namespace SnowDay
{
    internal static class SnowMath
    {
        // The snow model's own floor and roof. Nothing outside this
        // range changes.
        internal const float MinHeight = 0.1f;
        internal const float MaxHeight = 2.1f;

        // The clearing puddle's flat core and the shape of its falloff.
        internal const float ClearRim = 1f;
        internal const float ClearExp = 0.5f;

        // The clearing sizes a patch may use, in metres, smallest first.
        internal static readonly float[] ClearSizes = { 1f, 1.5f, 2f, 2.5f, 3f, 4f, 5f };

        // The height parametrisation: maps a height in metres into 0–1.
        internal static float GOfHeight(float h)
        {
            return Clamp01((h - MinHeight) / (MaxHeight - MinHeight));
        }

        // Returns 0 for no snow.
        internal static float HeightOfG(float g) =>
            g <= 0.001f ? 0f : MinHeight + (MaxHeight - MinHeight) * Clamp01(g);

        // The feather that hands a patch back to natural snow without a
        // join. A cell at or above vanilla g 0.6 keeps the top; below that the
        // range is taken off gradually, fully by g 0.3.
        internal static float RemapUntouched(float vanillaG, float top, float range)
        {
            float a = Clamp01((vanillaG - 0.3f) / 0.3f);
            return Clamp01(top - Math.Max(0f, range) * (1f - a));
        }

        // What one fetch settles for one cell: height is clamped into
        // 0.1–2.1 and variation into 0–2, then both are brought into 0–1.
        internal static void Rule(float height, float variation,
            out float top, out float range)
        {
            top = GOfHeight(Clamp(height, MinHeight, MaxHeight));
            range = Clamp(variation, 0f, 2f) / 2f;
        }

        // 0 on a piece when wading on pieces is off; otherwise the
        // slowdown percentage (0–150) as a factor.
        internal static float WadingFactor(bool onPiece, bool noWadingOnPieces,
            float slowdownPercent)
        {
            if (onPiece && noWadingOnPieces) return 0f;
            return Clamp(slowdownPercent, 0f, 150f) / 100f;
        }

        // The size a fire's cover reaches with: the larger of its width and
        // depth, plus the grace ring, clamped into the clearing sizes' range.
        internal static float FireRadius(float extentX, float extentZ, float margin)
        {
            return Clamp(Math.Max(Math.Abs(extentX), Math.Abs(extentZ)) + Math.Max(0f, margin),
                0.5f, ClearSizes[ClearSizes.Length - 1]);
        }

        // The size a patch uses: the smallest step its need fits in, or
        // the largest step when none does.
        internal static int ClearSizeIndex(float needed)
        {
            for (int i = 0; i < ClearSizes.Length; i++)
                if (ClearSizes[i] >= needed - 0.001f) return i;
            return ClearSizes.Length - 1;
        }

        // A puddle's strength from its own radius: ClearDelta at the
        // centre equals this value.
        internal static float ClearStrength(float r)
        {
            return -1.05f /
                   (float)Math.Pow(1.0 - r / (r + ClearRim), ClearExp);
        }

        // What a puddle draws at distance d, curved to zero at r+1.
        internal static float ClearDelta(float d, float r)
        {
            float over = r + ClearRim;
            return (float)Math.Pow(1f - Clamp01(d / over), ClearExp) * ClearStrength(r);
        }

        // What the roof should do right now. Outside the deep north, in
        // vanilla mode or without a snow mesh nothing happens; when off or near
        // heat any snow is cleared; an uncovered, not yet full roof is filled
        // on first look or while it snows.
        internal static RoofAction Roof(RoofSnowMode mode, bool inDeepNorth,
            bool hasSnowMesh, bool covered, bool nearHeat,
            float snow, bool firstLook, bool snowing)
        {
            if (mode == RoofSnowMode.Vanilla || !inDeepNorth || !hasSnowMesh) return RoofAction.None;
            if (mode == RoofSnowMode.Off) return snow > 0f ? RoofAction.Clear : RoofAction.None;
            if (nearHeat) return snow > 0f ? RoofAction.Clear : RoofAction.None;
            if (covered || snow >= 1f) return RoofAction.None;
            return (firstLook || snowing) ? RoofAction.Fill : RoofAction.None;
        }

        // Pieces per second over the interval, at least 1 and at most
        // most.
        internal static float RoofRate(int pieces, float intervalSeconds, float most = 250f)
        {
            return Math.Min(most, Math.Max(1f, pieces / Math.Max(1f, intervalSeconds)));
        }

        // One shovel hit's snow, in units.
        // Ground snow counts only when it is at least minDepth deep; roof snow
        // counts only when roofs are on and the roof is snowy. A strong hit
        // uses the strong amount. 0 is a hit that counts as nothing.
        internal static int SnowFromSwing(bool collectOn, float depth,
            float minDepth, bool roofSnowy, bool roofsOn, bool strong,
            int perSwing, int perStrong)
        {
            if (!collectOn) return 0;
            int per = Math.Max(0, strong ? perStrong : perSwing);
            if (per == 0) return 0;
            int n = 0;
            if (depth > 0f && depth >= minDepth) n += per;
            if (roofsOn && roofSnowy) n += per;
            return n;
        }

        // A comma-separated list of prefab names, ignoring case and
        // surrounding spaces; empty entries are dropped.
        internal static HashSet<string> NameList(string text)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (text ?? "").Split(','))
            {
                var t = part.Trim();
                if (t.Length > 0) set.Add(t);
            }
            return set;
        }

        private sealed class Taps
        {
            internal int[] Idx;
            internal float[] W;
        }

        private static readonly Dictionary<long, Taps> s_taps =
            new Dictionary<long, Taps>();

        // Precomputed once per (N,k,kernel): for each destination coordinate,
        // four source indices and four weights.
        private static Taps TapsFor(int n, int k, Kernel kernel)
        {
            long key = ((long)n << 20) | ((long)k << 4) | (int)kernel;
            if (s_taps.TryGetValue(key, out var t)) return t;
            int nk = n * k;
            t = new Taps { Idx = new int[nk * 4], W = new float[nk * 4] };
            for (int i = 0; i < nk; i++)
            {
                double m = (i + 0.5) / k - 0.5;
                int e = (int)Math.Floor(m);
                float f = (float)(m - e);
                Weights(kernel, f, out var w0, out var w1, out var w2, out var w3);
                t.Idx[i * 4] = ClampI(e - 1, n);     t.W[i * 4] = w0;
                t.Idx[i * 4 + 1] = ClampI(e, n);     t.W[i * 4 + 1] = w1;
                t.Idx[i * 4 + 2] = ClampI(e + 1, n); t.W[i * 4 + 2] = w2;
                t.Idx[i * 4 + 3] = ClampI(e + 2, n); t.W[i * 4 + 3] = w3;
            }
            s_taps[key] = t;
            return t;
        }

        // Cubic B-spline, otherwise Catmull-Rom. Both are partitions of unity;
        // the B-spline never overshoots. t is the fraction into [0,1).
        internal static void Weights(Kernel kernel, float t, out float w0, out float w1,
            out float w2, out float w3)
        {
            float t2 = t * t, t3 = t2 * t;
            if (kernel == Kernel.BSpline)
            {
                float u = 1f - t;
                w0 = u * u * u / 6f;
                w1 = (3f * t3 - 6f * t2 + 4f) / 6f;
                w2 = (-3f * t3 + 3f * t2 + 3f * t + 1f) / 6f;
                w3 = t3 / 6f;
                return;
            }
            w0 = -0.5f * t3 + t2 - 0.5f * t;
            w1 = 1.5f * t3 - 2.5f * t2 + 1f;
            w2 = -1.5f * t3 + 2f * t2 + 0.5f * t;
            w3 = 0.5f * t3 - 0.5f * t2;
        }

        // src is RGBA bytes at N², dst RGBA bytes at (N*k)², tmp a
        // (N*k)*(N*k)*4 float scratch buffer.
        internal static void Upsample(byte[] src, int n, int k, Kernel kernel,
            byte[] dst, float[] tmp)
        {
            int m = n * k;
            int dstride = m * 4;
            var tp = TapsFor(n, k, kernel);
            int[] ix = tp.Idx;
            float[] w = tp.W;
            // Separable: first x for every source row…
            for (int y = 0; y < n; y++)
            {
                int srow = y * n * 4;
                int trow = y * dstride;
                for (int o = 0; o < m; o++)
                {
                    int tap = o * 4;
                    int i0 = srow + ix[tap] * 4, i1 = srow + ix[tap + 1] * 4;
                    int i2 = srow + ix[tap + 2] * 4, i3 = srow + ix[tap + 3] * 4;
                    float w0 = w[tap], w1 = w[tap + 1], w2 = w[tap + 2], w3 = w[tap + 3];
                    int td = trow + o * 4;
                    for (int c = 0; c < 4; c++)
                        tmp[td + c] = src[i0 + c] * w0 + src[i1 + c] * w1
                            + src[i2 + c] * w2 + src[i3 + c] * w3;
                }
            }
            // …then y for every destination row, rounded and clamped to bytes.
            for (int y = 0; y < m; y++)
            {
                int tap = y * 4;
                int t0 = ix[tap] * dstride, t1 = ix[tap + 1] * dstride;
                int t2 = ix[tap + 2] * dstride, t3 = ix[tap + 3] * dstride;
                float w0 = w[tap], w1 = w[tap + 1], w2 = w[tap + 2], w3 = w[tap + 3];
                int drow = y * dstride;
                for (int j = 0; j < m * 4; j++)
                {
                    float v = tmp[t0 + j] * w0 + tmp[t1 + j] * w1 + tmp[t2 + j] * w2 + tmp[t3 + j] * w3;
                    dst[drow + j] = v <= 0f ? (byte)0 : v >= 255f ? (byte)255 : (byte)(v + 0.5f);
                }
            }
        }

        internal static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

        internal static float Clamp(float v, float lo, float hi) =>
            v < lo ? lo : v > hi ? hi : v;

        private static int ClampI(int i, int n) => i < 0 ? 0 : i >= n ? n - 1 : i;
    }
}
