using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SnowDay
{
    /// <summary>
    /// Untouched Deep North snow: drawn from the game's own depth toward Snow height by the build-up.
    ///
    /// The world generator's paint (its green is the snow) is where the game's terrain, near and far, takes its
    /// untouched snow from, so the snow is drawn there: the game's own, raised by the build-up's step of 50 toward
    /// Snow height (fed out toward the Deep North's thin edges), kept at the game's own under roofs and lower
    /// around tree trunks. Changed ground (trails, banks) keeps what the terrain saved. After a change the loaded
    /// Deep North terrain is drawn again, a few pieces a frame, each once its tree wells are settled.
    /// </summary>
    internal static class SnowDepth
    {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<float> Height;

        // pieces of terrain drawn again each frame at most
        private const int PerFrame = 2;
        // the game's own snow depth at and above which untouched snow gets the full Snow height
        private const float FullFromG = 0.6f;

        private static readonly HashSet<Heightmap> s_stale = new HashSet<Heightmap>();
        private static AccessTools.FieldRef<Heightmap, HeightmapBuilder.HMBuildData> s_buildData;
        [System.ThreadStatic] private static bool s_gameOwn;
        private static string s_why = "start";
        private static int s_minuteDrawn, s_minuteAsked;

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

        internal static void Apply(Harmony h)
        {
            s_buildData = AccessTools.FieldRefAccess<Heightmap, HeightmapBuilder.HMBuildData>("m_buildData");
            h.PatchAll(typeof(SnowDepth));
        }

        /// <summary>Marks the loaded Deep North terrain to be drawn again; <paramref name="settings"/>: a setting changed.</summary>
        internal static void Invalidate(string why, bool settings = false)
        {
            s_why = why + (settings ? " (setting)" : "");
            s_minuteAsked++;
            foreach (Heightmap hm in Heightmap.GetAllHeightmaps())
                if (hm != null && North(hm)) s_stale.Add(hm);
        }

        /// <summary>Draws a few stale pieces of terrain again: their untouched snow is fetched anew.</summary>
        internal static void Tick(float dt)
        {
            if (s_stale.Count == 0 || s_buildData == null) return;
            int drawn = 0;
            foreach (Heightmap hm in s_stale.ToArray())
            {
                if (hm == null) { s_stale.Remove(hm); continue; }
                if (!TreeWells.Settled(hm)) continue;
                s_stale.Remove(hm);
                s_buildData(hm) = null;
                hm.Regenerate();
                s_minuteDrawn++;
                if (++drawn >= PerFrame) break;
            }
        }

        // The game's paint of untouched ground: the snow drawn where the Deep North is.
        [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetHeight), new[] { typeof(float), typeof(float), typeof(Color) },
            new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
        [HarmonyPostfix]
        private static void AfterGetHeight(WorldGenerator __instance, float x, float z, ref Color mask)
        {
            if (s_gameOwn || On == null || !On.Value || !WorldGenerator.IsDeepnorth(x, z) || __instance.GetBiome(x, z) != Heightmap.Biome.DeepNorth) return;
            mask.g = Target(x, z, mask.g, SnowBuildup.Level);
        }

        /// <summary>The untouched snow there at a step of the build-up, from the game's own g there.</summary>
        internal static float Target(float x, float z, float gameG, int level)
        {
            if (gameG <= 0f) return gameG;
            SnowMath.Rule(Height.Value, 0f, out float top, out _);
            float g = Mathf.Lerp(gameG, SnowMath.RemapUntouched(gameG, top, top - gameG), level / 50f);
            if (SnowBuildup.RoofRule && UnderRoof.At(x, z) == RoofState.Roofed) g = gameG;
            if (TreeWells.Active)
            {
                float open = TreeWells.Current.Open(x, z);
                if (open < 1f) g = Mathf.Lerp(SnowMath.GOfHeight(TreeWells.TrunkShare * SnowMath.HeightOfG(gameG)), g, open);
            }
            return g;
        }

        /// <summary>Whether any of the terrain lies in the Deep North.</summary>
        internal static bool North(Heightmap hm)
        {
            Vector3 p = hm.transform.position;
            float half = hm.m_width * hm.m_scale * 0.5f;
            return WorldGenerator.IsDeepnorth(p.x - half, p.z - half) || WorldGenerator.IsDeepnorth(p.x + half, p.z + half)
                || WorldGenerator.IsDeepnorth(p.x - half, p.z + half) || WorldGenerator.IsDeepnorth(p.x + half, p.z - half);
        }

        internal static string Describe()
        {
            if (On == null || !On.Value) return "the game's own (Deep snow off)";
            float own = SnowMath.HeightOfG(FullFromG);
            return Snow.M(Mathf.Lerp(own, Height.Value, SnowBuildup.Level / 50f)) + " where the game's own is " + Snow.M(own)
                + " (step " + SnowBuildup.Level + " of 50 toward Snow height " + Snow.M(Height.Value) + ")";
        }

        /// <summary>The last minute's redrawing, then starts counting again.</summary>
        internal static string TakeMinute()
        {
            string line = s_minuteDrawn == 0 ? "no terrain drawn again" : s_minuteDrawn + " pieces of terrain drawn again (last for " + s_why + ")";
            if (s_minuteAsked > 0) line += ", asked " + s_minuteAsked + " times";
            s_minuteDrawn = s_minuteAsked = 0;
            return line;
        }

        /// <summary>The game's own snow (paint green) there, as the world generator makes it.</summary>
        internal static float GameG(Vector3 pos)
        {
            if (WorldGenerator.instance == null) return Snow.GAt(pos);
            s_gameOwn = true;
            try { WorldGenerator.instance.GetHeight(pos.x, pos.z, out Color mask); return mask.g; }
            finally { s_gameOwn = false; }
        }

        internal static int StaleCount() => s_stale.Count;
    }
}
