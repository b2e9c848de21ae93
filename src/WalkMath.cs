namespace SnowDay
{
    // how much a character is slowed by deep snow and which trail op fits a creature's size, pure
    internal static class WalkMath
    {
        internal const float Cap = 0.9f;      // the most slowdown the extra may reach
        internal const float Tiny = 0.0001f;

        // the smallest reach across a creature needs to leave a trail
        internal const float MinCreatureSize = 0.2f;

        // a trail op's radius per unit of a creature's reach across
        internal const float TrailPerSize = 2.5f;

        // how far the depth is from the start height to the full height, 0 without a range
        internal static float Ramp(float depth, float start, float maxHeight)
        {
            if (maxHeight <= start + Tiny) return 0f;
            return (depth - start) / (maxHeight - start);
        }

        // the extra slowdown: none up to the start height, growing squared to extra at full
        internal static float Extra(float depth, float start, float full, float extra)
        {
            if (extra <= 0f || full <= start + Tiny || depth <= start) return 0f;
            float k = System.Math.Min(1f, (depth - start) / (full - start));
            return System.Math.Min(Cap, extra * k * k);
        }

        // the game's max that gives the total slowdown at ramp k
        internal static float SlowMaxFor(float k, float gameMax, float extra)
        {
            if (k <= Tiny || extra <= 0f) return gameMax;
            return Total(k, gameMax, extra) / k;
        }

        // the game's slowdown at ramp k combined with the extra, at most Cap unless the game's own
        // is more
        internal static float Total(float k, float gameMax, float extra)
        {
            float eff = k > 0f ? k * gameMax : 0f;
            return System.Math.Min(1f - (1f - System.Math.Min(eff, 1f)) * (1f - extra), System.Math.Max(eff, Cap));
        }

        // the index of the op whose radius is closest to the size's trail radius (-1: too small or
        // none)
        internal static int TrailFor(float size, float[] radii)
        {
            if (radii == null || radii.Length == 0 || !(size >= MinCreatureSize)) return -1;
            float want = size * TrailPerSize;
            int best = -1;
            float bestGap = float.MaxValue;
            for (int i = 0; i < radii.Length; i++)
            {
                if (radii[i] <= 0f) continue;
                float gap = System.Math.Abs(radii[i] - want);
                if (gap < bestGap) { bestGap = gap; best = i; }
            }
            return best;
        }

        // distance between trail steps: the op's radius, at least 1
        internal static float TrailSpacing(float opRadius)
        {
            return System.Math.Max(1f, opRadius);
        }
    }
}
