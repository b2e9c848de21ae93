using BepInEx.Configuration;
using HarmonyLib;

namespace SnowDay
{
    // Grass in deep snow: only the look, only with graphics (bound, applied and reported by SnowLook).
    internal static class GrassSnow
    {
        internal static ConfigEntry<bool> On;

        internal static void Bind(ConfigFile cfg)
        {
            On = cfg.Bind(SnowLook.Section, "Grass in deep snow", true, SnowDayPlugin.Mine(
                "Grass buried by deep snow is hidden, and shows again in trails and shovelled spots. Only how it looks."));
        }

        internal static void Apply(Harmony h) { }

        internal static void Summary() { }

        internal static string Describe() => "grass in snow " + Snow.OnOff(On != null && On.Value);

        internal static string Status() => "Grass: grass in deep snow " + Snow.OnOff(On != null && On.Value) + ".";
    }
}
