/*
 * Holds the snowshoes' plain arithmetic as stateless static functions over floats and ints, with
 * no Unity types. They give how much snow holds the boot and at what height, which triangles of an
 * 11-by-11 index grid are kept and when it recentres, and the footprint step depths and how they
 * fade. They also give wear per metre, speed factor and recipe state. Callers pass in sampled
 * heights and settings.
 */
namespace SnowDay
{
    // The plain numbers behind the snowshoes: the support under the boot, the
    // walking grid, the footprint dents, the wear and the speed.
    internal static class ShoeMath
    {
        internal const int Half = 5;
        internal const int Side = 11;
        internal const float Recentre = 2f;
        internal const float StepUp = 0.3f;
        internal const float Near = 0.5f;
        internal const float Climb = 1f;
        internal const float MinDepth = 0.15f;
        internal const float Raise = 0.03f;
        internal const float StepRadius = 1.1f;
        internal const float StepExp = 0.5f;
        internal const float StepEvery = 1f;
        internal const float StepShare = 0.6f;
        internal const float MostStep = 3f;

        // The depths the footprint steps come in.
        internal static readonly float[] StepDepths =
            { 0.05f, 0.10f, 0.15f, 0.20f, 0.25f, 0.30f };

        // How much of the snow holds the boot up: no higher than a step above
        // the feet, more the farther away the point is.
        internal static float Support(float depth, float ground, float feet,
            float dist)
        {
            // NaN or non-positive depth gives no support. With feet 10, ground 9.8 and dist 0.3,
            // needed is 0.5, so 0.7 m of snow supports 0.5; at dist 1.5 needed is 1.5, so all 0.7
            // counts.
            if (!(depth > 0f)) return 0f;
            float needed = feet + StepUp + Climb
                * System.Math.Max(0f, dist - Near) - ground;
            return System.Math.Max(0f, System.Math.Min(depth, needed));
        }

        internal static float Height(float ground, float support) =>
            support > 0f ? ground + support + Raise : ground;

        /// <summary>
        /// True when more than 1 cm of snow lies above the supported part.
        /// </summary>
        internal static bool Capped(float depth, float support) => depth - support > 0.01f;

        internal static bool Triangle(bool a, bool b, bool c, float sa, float sb, float sc) =>
            a && b && c && System.Math.Max(sa, System.Math.Max(sb, sc)) >= MinDepth;

        internal static bool NeedsRecentre(float x, float z, int cx, int cz) =>
            System.Math.Abs(x - cx) > Recentre || System.Math.Abs(z - cz) > Recentre;

        /// <summary>
        /// Rounds to the nearest integer with halves going up: 2.5 gives 3, -0.5 gives 0.
        /// </summary>
        internal static int Cell(float v) => (int)System.Math.Floor(v + 0.5f);

        internal static void Quad(int i, int j, System.Collections.Generic.List<int> tris,
            bool first, bool second)
        {
            // Corners are in row-major order with 11 per row; the triangles a-b-c and c-b-d are
            // each added only when asked for.
            int a = Index(i, j), b = Index(i, j + 1), c = Index(i + 1, j),
                d = Index(i + 1, j + 1);
            if (first) { tris.Add(a); tris.Add(b); tris.Add(c); }
            if (second) { tris.Add(c); tris.Add(b); tris.Add(d); }
        }

        internal static int Index(int i, int j) => j * Side + i;

        internal static float FacingUp(float ax, float az, float bx, float bz,
            float cx, float cz) => (bz - az) * (cx - ax) - (bx - ax) * (cz - az);

        // The step closest to the depth, or -1 for snow too shallow for one.
        internal static int StepIndex(float depth)
        {
            // NaN or less than 0.025 gives -1. Otherwise the nearest listed depth wins and ties
            // keep the lower index: 0.17 gives 2 (0.15), 0.4 gives 5.
            if (!(depth >= 0.025f)) return -1;
            int best = 0;
            for (int i = 1; i < StepDepths.Length; i++)
                if (System.Math.Abs(StepDepths[i] - depth) <
                    System.Math.Abs(StepDepths[best] - depth)) best = i;
            return best;
        }

        internal static string StepName(int i) =>
            "sylero_sd_shoe_step_" +
            ((int)System.Math.Round(StepDepths[i] * 100f)).ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Depth 0.3 gives -0.09.
        /// </summary>
        internal static float StepStrength(float depth) => -depth / 2f * StepShare;

        internal static float StepDelta(float depth, float d) =>
            d >= StepRadius ? 0f : StepStrength(depth) * (float)System.Math.Pow(1d - d / StepRadius, StepExp);

        internal static bool FootprintDue(float g, float untouched, float depth)
        {
            if (!(depth > 0f)) return false;
            float half = depth / 2f;
            // For depth 0.4, g must reach 0.2 and exceed untouched minus 0.15.
            if (g < half) return false;
            return g > untouched - 0.75f * half;
        }

        internal static float WearPerMetre(float maxDurability, float km, float rate) =>
            km > 0f && maxDurability > 0f ? maxDurability / (km * 1000f) * (rate > 0f ? rate : 1f) : 0f;

        internal static float SpeedFactor(float percent) =>
            System.Math.Max(10f, System.Math.Min(150f, percent)) / 100f;

        internal enum RecipeState { Free, Ok, Broken }

        internal static RecipeState RecipeOf(string text, int known)
        {
            // Blank or whitespace text is free; otherwise a known count of zero or less marks the
            // recipe broken.
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) return RecipeState.Free;
            if (known <= 0) return RecipeState.Broken;
            return RecipeState.Ok;
        }

        internal static string M(float metres) =>
            metres.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m";
    }
}
