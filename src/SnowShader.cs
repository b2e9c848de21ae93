/*
 * Turns snow amount and quality settings into shader floats and writes them to a snow material;
 * nothing happens for a null material.
 */
using UnityEngine;

namespace SnowDay;

/// Shared shader-parameter policy for SnowDay's snow, so
/// the values live in exactly one place per concern.
public static class SnowShader
{
    public const string CoverBiasProperty = "_CoverBias";
    public const string BumpStrengthProperty = "_BumpStrength";
    public const string SeaHeightProperty = "_SeaHeight";

    public const float DustingBias = -0.13f;
    public const float PatchyBias = 0f;
    public const float FullBias = 0.2f;

    /// <summary>
    /// Zero or less gives the dusting bias, 1 patchy and 2 or more full, so higher bias means more
    /// cover.
    /// </summary>
    public static float CoverBiasFor(int amount) =>
        amount <= 0 ? DustingBias : amount >= 2 ? FullBias : PatchyBias;

    /// <summary>
    /// Any quality above 0 turns bump detail fully on.
    /// </summary>
    public static float BumpStrengthFor(int quality) => quality > 0 ? 1f : 0f;

    public static void Apply(Material material, float coverBias, float bumpStrength)
    {
        if (!material) return;
        material.SetFloat(CoverBiasProperty, coverBias);
        // Bump strength is clamped to 0..1; cover bias is written unclamped.
        material.SetFloat(BumpStrengthProperty, Mathf.Clamp01(bumpStrength));
    }
}
