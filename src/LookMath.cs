using System;
using System.Collections.Generic;

namespace SnowDay
{
    /// <summary>
    /// Pure math on n×n RGBA byte maps: a binomial soften, seam matching between neighbouring
    /// maps, and Catmull-Rom or Lanczos upsampling. The soften's 1D kernel is the binomial row
    /// C(2·radius, ·)/2^(2·radius), applied twice; the new map's border is copied from the input
    /// unchanged, and a rise above the input is capped.
    /// </summary>
    internal static class LookMath
    {
        /// <summary>The largest rise a soften may make above the input, 5 cm.</summary>
        internal const float RaiseCap = 0.05f;

        /// <summary>1D kernel for a radius clamped to 0..3: n = 2·radius+1 weights C(n−1, k)/2^(n−1). The kernel
        /// normalises to 1 by the binomial theorem, and is symmetric.</summary>
        internal static float[] Weights(int radius)
        {
            int r = Math.Max(0, Math.Min(3, radius));
            int n = 2 * r + 1;
            float[] w = new float[n];
            double pow = Math.Pow(2, n - 1);
            for (int k = 0; k < n; k++) w[k] = (float)(Binomial(n - 1, k) / pow);
            return w;
        }

        private static double Binomial(int n, int k)
        {
            double v = 1;
            for (int i = 1; i <= k; i++) v = v * (n - k + i) / i;
            return v;
        }

        /// <summary>d(x, y, n) = min(x, n−1−x, y, n−1−y), the distance from the nearest edge of
        /// an n×n map.</summary>
        internal static int Ring(int x, int y, int n)
        {
            return Math.Min(Math.Min(x, n - 1 - x), Math.Min(y, n - 1 - y));
        }

        /// <summary>
        /// Soften one channel of an n×n RGBA byte map into a new map. The outermost ring is copied
        /// from the input unchanged; the interior runs the 1D kernel horizontally and then vertically,
        /// with reads past the edge clamped to the edge, and a rise is capped against the input.
        /// <paramref name="tmp"/> is n·n floats of scratch, reused across all calls of a run.
        /// </summary>
        internal static void Soften(byte[] src, byte[] dst, int n, int radius, int channel, float raiseCap, float[] tmp)
        {
            // 1. The destination is a copy of the source; the border keeps these values.
            Buffer.BlockCopy(src, 0, dst, 0, n * n * 4);
            if (radius <= 0 || n < 3) return;
            float[] w = Weights(radius);
            int half = (w.Length - 1) / 2;
            // 2. The horizontal pass over every row into tmp.
            for (int z = 0; z < n; z++)
            {
                for (int x = 0; x < n; x++)
                {
                    float t = 0;
                    for (int k = -half; k <= half; k++) t += w[k + half] * src[(z * n + Clamp(x + k, n)) * 4 + channel];
                    tmp[z * n + x] = t;
                }
            }
            // 3. The vertical pass over the interior. The rise cap is a byte offset computed
            //    from the capped meters once, not per sample.
            float capByte = Math.Max(0f, raiseCap) * 255f;
            for (int z = 1; z <= n - 2; z++)
            {
                for (int x = 1; x <= n - 2; x++)
                {
                    float o = 0;
                    for (int k = -half; k <= half; k++) o += w[k + half] * tmp[Clamp(z + k, n) * n + x];
                    float keep = src[(z * n + x) * 4 + channel];
                    if (o > keep + capByte) o = keep + capByte;
                    dst[(z * n + x) * 4 + channel] = o <= 0 ? (byte)0 : o >= 255 ? (byte)255 : (byte)(o + 0.5f);
                }
            }
        }

        /// <summary>How many shared-edge bytes a pair has for this side: the whole n-byte edge for a
        /// side neighbour, one byte for a diagonal neighbour.</summary>
        internal static int SharedCount(int n, int dx, int dz) { return dx == 0 || dz == 0 ? n : 1; }

        /// <summary>The i-th cell of the shared border for a pair: (x,y) in this map and (nx,ny) in the
        /// neighbour. The border is column/row n−1 on the dx&gt;0/dz&gt;0 side and column/row 0 on the
        /// dx&lt;0/dz&lt;0 side.</summary>
        internal static void Shared(int n, int dx, int dz, int i,
            out int x, out int y, out int nx, out int ny)
        {
            int last = n - 1;
            x = dx > 0 ? last : dx < 0 ? 0 : i; nx = dx > 0 ? 0 : dx < 0 ? last : i;
            y = dz > 0 ? last : dz < 0 ? 0 : i; ny = dz > 0 ? 0 : dz < 0 ? last : i;
        }

        /// <summary>
        /// Lower this map's shared border to <paramref name="line"/> for one channel wherever the line
        /// is lower. Returns how many bytes changed.
        /// </summary>
        /// <param name="most">Largest single-byte change this pair made, bytes.</param>
        internal static int CloseSeam(byte[] own, int n, int dx, int dz, byte[] line, int channel, out int most)
        {
            most = 0;
            int changed = 0;
            for (int count = SharedCount(n, dx, dz), u = 0; u < count; u++)
            {
                Shared(n, dx, dz, u, out int x, out int y, out _, out _);
                int o = (y * n + x) * 4 + channel, a = line[u];
                if (a >= own[o]) continue;
                if (own[o] - a > most) most = own[o] - a;
                own[o] = (byte)a;
                changed++;
            }
            return changed;
        }

        /// <summary>FNV-1a hash of the first <paramref name="count"/> bytes of a line; never zero.</summary>
        internal static int LineHash(byte[] line, int count)
        {
            int h = unchecked((int)2166136261);
            for (int i = 0; i < count; i++) h = (h ^ line[i]) * 16777619;
            return h == 0 ? 1 : h;
        }

        /// <summary>Compare this map's shared border against the line for one channel: returns how many
        /// bytes differ by more than <paramref name="tolerance"/>; the largest difference is returned in
        /// <paramref name="most"/> and where it is in <paramref name="at"/>, −1 when nothing differs.</summary>
        internal static int Mismatch(byte[] own, int n, int dx, int dz, byte[] line, int channel,
            int tolerance, out int most, out int at)
        {
            most = 0;
            at = -1;
            int differing = 0;
            for (int count = SharedCount(n, dx, dz), u = 0; u < count; u++)
            {
                Shared(n, dx, dz, u, out int x, out int y, out _, out _);
                int d = Math.Abs(own[(y * n + x) * 4 + channel] - line[u]);
                if (d > tolerance) differing++;
                if (d > most) { most = d; at = u; }
            }
            return differing;
        }

        // The 4 taps for a sample position s over n texels: outside the texel range the edge texel
        // is taken whole, inside the kernel's weights are taken from SnowMath.Weights.
        internal static void TapsAt(Kernel kernel, int n, double s, out int i0, out float w0, out float w1, out float w2, out float w3)
        {
            if (s <= 0 || s >= n - 1)
            {
                i0 = s <= 0 ? 0 : n - 1; w0 = 0; w1 = 1; w2 = 0; w3 = 0;
                return;
            }
            i0 = (int)Math.Floor(s);
            SnowMath.Weights(kernel, (float)(s - i0), out w0, out w1, out w2, out w3);
        }

        private sealed class Taps { internal int[] Idx; internal float[] W; }

        private static readonly Dictionary<long, Taps> s_taps = new Dictionary<long, Taps>();

        /// <summary>One table per map size, per jump, per kernel: index 4i..4i+3 and weight 4i..4i+3 are
        /// the 4 taps for output i, texel-centred onto the source, clamped to the map.</summary>
        private static Taps TapsFor(int n, int k, Kernel kernel)
        {
            long key = ((long)n << 20) | ((long)k << 4) | (int)kernel;
            if (s_taps.TryGetValue(key, out Taps t)) return t;
            int count = n * k;
            t = new Taps { Idx = new int[count * 4], W = new float[count * 4] };
            for (int i = 0; i < count; i++)
            {
                TapsAt(kernel, n, (i + 0.5) / k - 0.5, out int i0, out float w0, out float w1, out float w2, out float w3);
                t.Idx[i * 4] = Clamp(i0 - 1, n); t.W[i * 4] = w0;
                t.Idx[i * 4 + 1] = Clamp(i0, n); t.W[i * 4 + 1] = w1;
                t.Idx[i * 4 + 2] = Clamp(i0 + 1, n); t.W[i * 4 + 2] = w2;
                t.Idx[i * 4 + 3] = Clamp(i0 + 2, n); t.W[i * 4 + 3] = w3;
            }
            s_taps[key] = t;
            return t;
        }

        /// <summary>
        /// One Catmull-Rom or Lanczos upsample stage from an n×n 8-bit source to an (n·k)×(n·k) 8-bit
        /// destination. <paramref name="tmp"/> is the n×(n·k) float intermediate of the x-resample,
        /// which the y-resample then reads.
        /// </summary>
        internal static void Upsample(byte[] src, int n, int k, Kernel kernel, byte[] dst, float[] tmp)
        {
            int m = n * k;
            Taps taps = TapsFor(n, k, kernel);
            int[] idx = taps.Idx;
            float[] w = taps.W;
            // Two passes, x then y, so the weights exist once per output, not once per byte.
            for (int gy = 0; gy < n; gy++)
            {
                int ro0 = gy * n * 4;
                int tro = gy * m * 4;
                for (int ox = 0; ox < m; ox++)
                {
                    int ti = ox * 4;
                    int i0 = ro0 + idx[ti] * 4;
                    int i1 = ro0 + idx[ti + 1] * 4;
                    int i2 = ro0 + idx[ti + 2] * 4;
                    int i3 = ro0 + idx[ti + 3] * 4;
                    float w0 = w[ti], w1 = w[ti + 1], w2 = w[ti + 2], w3 = w[ti + 3];
                    int to = tro + ox * 4;
                    for (int c = 0; c < 4; c++)
                        tmp[to + c] = src[i0 + c] * w0 + src[i1 + c] * w1 + src[i2 + c] * w2 + src[i3 + c] * w3;
                }
            }
            for (int oy = 0; oy < m; oy++)
            {
                int ti = oy * 4;
                int r0 = idx[ti] * m * 4;
                int r1 = idx[ti + 1] * m * 4;
                int r2 = idx[ti + 2] * m * 4;
                int r3 = idx[ti + 3] * m * 4;
                float w0 = w[ti], w1 = w[ti + 1], w2 = w[ti + 2], w3 = w[ti + 3];
                int o = oy * m * 4;
                for (int j = 0; j < m * 4; j++)
                {
                    float v = tmp[r0 + j] * w0 + tmp[r1 + j] * w1 + tmp[r2 + j] * w2 + tmp[r3 + j] * w3;
                    dst[o + j] = v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5f);
                }
            }
        }

        /// <summary>
        /// Bilinear sample of the (n·k)×(n·k) upsampled map at vertex (vx, vy) of an n-vertex grid
        /// for one channel.
        /// </summary>
        internal static float SampleAtVertex(byte[] dst, int n, int k, int vx, int vy, int channel)
        {
            int m = n * k;
            double su = (double)vx / (n - 1), sv = (double)vy / (n - 1);
            return Bilinear(dst, m, su * m - 0.5, sv * m - 0.5, channel);
        }

        /// <summary>Bilinear sample of an n×n 8-bit map at vertex (vx, vy) of an n-vertex grid.</summary>
        internal static float SampleOwnAtVertex(byte[] src, int n, int vx, int vy, int channel)
        {
            double su = (double)vx / (n - 1), sv = (double)vy / (n - 1);
            return Bilinear(src, n, su * n - 0.5, sv * n - 0.5, channel);
        }

        private static float Bilinear(byte[] t, int size, double sx, double sy, int channel)
        {
            int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
            float dx = (float)(sx - x0), dy = (float)(sy - y0);
            float a = t[(Clamp(y0, size) * size + Clamp(x0, size)) * 4 + channel];
            float b = t[(Clamp(y0, size) * size + Clamp(x0 + 1, size)) * 4 + channel];
            float c = t[(Clamp(y0 + 1, size) * size + Clamp(x0, size)) * 4 + channel];
            float d = t[(Clamp(y0 + 1, size) * size + Clamp(x0 + 1, size)) * 4 + channel];
            return (a * (1 - dx) + b * dx) * (1 - dy) + (c * (1 - dx) + d * dx) * dy;
        }

        private static int Clamp(int i, int n) { return i < 0 ? 0 : i >= n ? n - 1 : i; }
    }
}
