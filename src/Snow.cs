using System.Globalization;
using UnityEngine;

namespace SnowDay;

/// Snow helpers shared across the plugin.
internal static class Snow
{
    ///The snow mask at <paramref name="p"/>, 0 off the map.
    internal static float GAt(Vector3 p)
    {
        Heightmap h = Heightmap.FindHeightmap(p);
        return h != null ? h.GetCultivationMask(p) : 0f;
    }

    ///Snow depth implied by the mask at <paramref name="p"/>.
    internal static float DepthAt(Vector3 p) => SnowMath.HeightOfG(GAt(p));

    ///Where deep snow grows: the Deep North, by the world map and by the
    ///biome of the heightmap there.
    internal static bool DeepSnowHere(Vector3 p) => WorldGenerator.IsDeepnorth(p.x, p.z) && Heightmap.FindBiome(p) == Heightmap.Biome.DeepNorth;

    /// <summary>Ground height at <paramref name="p"/>, itself if the game's heightmap doesn't answer for the spot.</summary>
    internal static float GroundAt(Vector3 p) => Heightmap.GetHeight(p, out float h) ? h : p.y;

    internal static string F(float v, string format = "0.00") => v.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>A length, in the log's metres style.</summary>
    internal static string M(float metres) => F(metres) + " m";

    internal static string Pos(Vector3 p) => "(" + F(p.x, "0") + ", " + F(p.z, "0") + ")";

    internal static string OnOff(bool on) => on ? "on" : "off";
}
