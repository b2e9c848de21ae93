using BepInEx.Configuration;
using UnityEngine;

namespace SnowDay
{
    /// <summary>
    /// Untouched Deep North snow: drawn from the game's own depth toward Snow height by the build-up.
    /// </summary>
    internal static class SnowDepth
    {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<float> Height;

        private static string s_why = "start";
        private static int s_minuteInvalidated;

        internal static void Bind(ConfigFile cfg)
        {
            On = cfg.Bind("1 - Deep snow", "Deep snow", true, SnowDayPlugin.Host(
                "Untouched snow in the Deep North builds up from the game's own depth toward Snow height while it snows (see Build-up time). Off: the game's own snow, and nothing builds up."));
            Height = cfg.Bind("1 - Deep snow", "Snow height", 2f, SnowDayPlugin.Host(
                "How deep untouched Deep North snow gets when fully built up, in metres (the game's own is about 1.1 to 1.4 m).",
                new AcceptableValueRange<float>(1f, SnowMath.MaxHeight)));
            On.SettingChanged += (_, __) => Invalidate("Deep snow " + Snow.OnOff(On.Value), true);
            Height.SettingChanged += (_, __) => Invalidate("Snow height " + Snow.M(Height.Value), true);
        }

        /// <summary>Marks the loaded Deep North terrain to be drawn again; <paramref name="settings"/>: a rule changed.</summary>
        internal static void Invalidate(string why, bool settings = false)
        {
            s_why = why;
            s_minuteInvalidated++;
        }

        internal static string Describe()
            => (On == null || !On.Value ? "the game's own (Deep snow off)"
                : "step " + SnowBuildup.Level + " of 50 from the game's own toward " + Snow.M(Height.Value)) + ", last redrawn for " + s_why;

        /// <summary>The last minute's repaints, then starts counting again.</summary>
        internal static string TakeMinute()
        {
            int n = s_minuteInvalidated;
            s_minuteInvalidated = 0;
            return n == 0 ? "no terrain redrawn" : "terrain redrawn " + n + " times";
        }

        /// <summary>The game's own snow (paint green) there, as the world generator makes it.</summary>
        internal static float GameG(Vector3 pos)
        {
            if (WorldGenerator.instance == null) return Snow.GAt(pos);
            WorldGenerator.instance.GetHeight(pos.x, pos.z, out Color mask);
            return mask.g;
        }

        internal static int StaleCount() => 0;
    }
}
