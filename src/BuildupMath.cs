using System;
using System.Collections.Generic;

namespace SnowDay
{
    internal static class BuildupMath
    {
        internal static float Clamp01(float v) => SnowMath.Clamp01(v);

        // The step the terrain is drawn at: 0 to 50 of the build-up, 50 = full.
        internal static int Level(float amount)
        {
            return (int)Math.Floor(Clamp01(amount) * 50f);
        }

        // The seconds of snow between `from` and `to`: each weather spell of `period` seconds that
        // snows counts for the part of it inside the stretch.
        internal static double SnowSeconds(double from, double to, long period, Func<long, bool> snows)
        {
            long k0 = (long)Math.Floor(from / period);
            long k1 = (long)Math.Ceiling(to / period) - 1;
            double snow = 0;
            for (long k = k0; k <= k1; k++)
            {
                double lo = Math.Max(from, k * (double)period);
                double hi = Math.Min(to, (k + 1) * (double)period);
                if (snows(k)) snow += hi - lo;
            }
            return snow;
        }

        // Winter, fall, spring, summer as 0 to 3 in any case; -1 for none or one not known.
        internal static int SeasonIndex(string season)
        {
            switch (season?.ToLowerInvariant())
            {
                case "winter": return 0;
                case "fall": return 1;
                case "spring": return 2;
                case "summer": return 3;
                default: return -1;
            }
        }

        // Without a known season the speed is as Build-up time says.
        internal static float SeasonFactor(int season, float[] factors)
        {
            return season < 0 ? 1f : factors[season];
        }

        // The snow's share of a full build-up added, never past full.
        internal static float Advance(float amount, double snowSeconds, float fullSeconds)
        {
            return Clamp01(amount + (float)(snowSeconds / fullSeconds));
        }

        // Summer takes off all of it in `meltDays` game days, never below none.
        internal static float Melt(float amount, double seconds, float meltDays, float dayLengthSec)
        {
            return Math.Max(0f, amount - (float)(seconds / FullSeconds(meltDays, dayLengthSec)));
        }

        // Seconds of snow for a full build-up, as for a full refill.
        internal static float FullSeconds(float days, float dayLengthSec) => RefillMath.FullSeconds(days, dayLengthSec);

        // The weight of the snowing weathers in all of it; 0 with no weight at all.
        internal static float SnowShare(float[] weights, bool[] snows)
        {
            float all = 0f, snow = 0f;
            for (int i = 0; i < weights.Length; i++)
            {
                all += weights[i];
                if (snows[i]) snow += weights[i];
            }
            return all > 0f ? snow / all : 0f;
        }

        // Hours of play to full at this share of snowing spells; forever when it never snows.
        internal static float PlayHours(float days, float dayLengthSec, float share)
        {
            if (share <= 0f) return float.PositiveInfinity;
            return FullSeconds(days, dayLengthSec) / share / 3600f;
        }

        // A year's change as a share of full: each season's days of snow at its speed, less the summer melt.
        internal static float YearChange(float[] seasonDays, float[] factors, float share, float buildDays, float meltDays)
        {
            float change = 0f;
            for (int i = 0; i < 4; i++) change += seasonDays[i] * share * factors[i] / buildDays;
            if (meltDays > 0f) change -= seasonDays[3] / meltDays;
            return change;
        }

        // The game's 64 m zone a coordinate lies in; zone k is centred on k * 64.
        internal static int ZoneOf(float coord)
        {
            return (int)Math.Floor((coord + 32f) / 64f);
        }

        internal static long Key(int zx, int zz)
        {
            return ((long)zx << 32) | (uint)zz;
        }

        internal static bool SameGrid(byte[] a, byte[] b)
        {
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        // The world coordinate of a zone's well-grid point i, on the terrain's own grid points.
        internal static float PointWorld(int i, int zone) => RefillMath.PointWorld(i, zone * 64f, 1f, 64);

        // Bigger trees get a wider well, at most 5 m.
        internal static float WellRadius(float radius, float treeScale)
        {
            return Math.Min(5f, radius * SnowMath.Clamp(treeScale, 0.75f, 1.5f));
        }

        // The zone's 65 x 65 well map (z * 65 + x): 0 at a trunk rising smoothly to 255 at the well's
        // edge, the lowest where wells meet; null when no well reaches a point of it.
        internal static byte[] WellGrid(int zx, int zz, List<TreeSpot> spots)
        {
            var grid = new byte[65 * 65];
            for (int i = 0; i < grid.Length; i++) grid[i] = 255;
            bool any = false;
            foreach (var s in spots)
            {
                RefillMath.Span(s.X - s.R, s.X + s.R, zx * 64f, 1f, 64, out int x0, out int x1);
                RefillMath.Span(s.Z - s.R, s.Z + s.R, zz * 64f, 1f, 64, out int z0, out int z1);
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                    {
                        float dx = PointWorld(x, zx) - s.X, dz = PointWorld(z, zz) - s.Z;
                        float t = Clamp01((float)Math.Sqrt(dx * dx + dz * dz) / s.R);
                        byte b = (byte)(t * t * (3f - 2f * t) * 255f + 0.5f);
                        if (b < grid[z * 65 + x]) { grid[z * 65 + x] = b; any = true; }
                    }
            }
            return any ? grid : null;
        }
    }
}
