using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SnowDay
{
    // Grass in deep snow. The game grows its grass on the ground whatever snow is drawn over it, so it stands in
    // deep snow. This leaves grass out where the Deep North snow is drawn deeper than the grass is tall, so it
    // shows again where the snow is trodden or shovelled down (SnowTerrain has the game grow the grass again where
    // the snow changes). Only the look, only with graphics; bound, applied and reported by SnowLook.
    internal static class GrassSnow
    {
        // drawn snow deeper than this buries the grass
        private const float GrassHeight = 0.3f;

        internal static ConfigEntry<bool> On;

        private static int s_hidden;
        private static int s_minuteHidden;

        internal static void Bind(ConfigFile cfg)
        {
            On = cfg.Bind(SnowLook.Section, "Grass in deep snow", true, SnowDayPlugin.Mine(
                "Grass buried by deep snow is hidden, and shows again in trails and shovelled spots. Only how it looks."));
        }

        internal static void Apply(Harmony h)
        {
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) h.PatchAll(typeof(GrassSnow));
        }

        [HarmonyPatch(typeof(ClutterSystem), "GetGroundInfo")]
        [HarmonyPostfix]
        private static void LeaveBuriedOut(Vector3 p, ref bool __result)
        {
            if (!__result || !On.Value || !Snow.DeepSnowHere(p) || Snow.DepthAt(p) <= GrassHeight) return;
            __result = false;
            s_hidden++;
            s_minuteHidden++;
        }

        internal static void Summary()
        {
            if (s_minuteHidden > 0)
                Logs.Info("grass-minute", "Grass: left out " + s_minuteHidden + " times under deep snow in the last minute.", 50f);
            s_minuteHidden = 0;
        }

        internal static string Describe() => "grass in snow " + Snow.OnOff(On != null && On.Value);

        internal static string Status() => "Grass: grass in deep snow " + Snow.OnOff(On != null && On.Value)
            + " (left out where the snow is drawn deeper than " + Snow.M(GrassHeight) + "); left out " + s_hidden
            + " times this session.";
    }
}
