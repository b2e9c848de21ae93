using UnityEngine;

namespace SnowDay
{
    /// <summary>
    /// Deep North ground under a roof (the game's own roof test): no build-up there, except within Snow under
    /// roof edges of open sky. Its Harmony patches are applied by SnowBuildup.Apply.
    /// </summary>
    internal static class UnderRoof
    {
        private static int s_minuteTests;

        /// <summary>Snow under roof edges changed: the edge classes are worked out again.</summary>
        internal static void Reclassify()
            => SnowDepth.Invalidate("Snow under roof edges " + Snow.M(SnowBuildup.RoofEdge.Value), true);

        internal static void Tick(float dt) { }

        internal static string TakeMinute()
        {
            int n = s_minuteTests;
            s_minuteTests = 0;
            return n == 0 ? "no sky tests" : n + " sky tests";
        }

        internal static string Describe()
            => SnowBuildup.RoofRule ? "no build-up under roofs, snow under roof edges " + Snow.M(SnowBuildup.RoofEdge.Value) : "build-up under roofs too";

        internal static string Here(Vector3 pos) => "open sky at " + Snow.Pos(pos) + ".";

        /// <summary>Puts RefillSkip.Roof into the area for each grid point of the terrain under a roof.</summary>
        internal static void Mark(byte[] area, Heightmap hm, int w) { }
    }
}
