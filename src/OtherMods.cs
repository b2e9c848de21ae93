/*
 * Looks other BepInEx plugins up by GUID in the chainloader's table of loaded plugins, reading a
 * plugin's version and, by key, one of its config settings, then logs one line on how each known
 * plugin bears on SnowDay. Has, VersionOf and SettingOf each do their own lookup and give false or
 * null when the GUID is missing or maps to null. Report builds its line from VersionOf and
 * SettingOf.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace SnowDay;

/// <summary>Other mods SnowDay works with, found at run time through BepInEx's plugin list.</summary>
internal static class OtherMods
{
    internal const string AzuWearNTear = "Azumatt.AzuWearNTearPatches";
    internal const string HearthBelow = "Azumatt.HearthBelow";
    internal const string Seasonality = "RustyMods.Seasonality";        // sets the weather (when it snows) and the season (how fast the build-up goes)
    internal const string PotionsPlus = "com.odinplus.potionsplus";

    internal static bool Has(string guid)
        => Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo? info) && info != null;

    internal static string? VersionOf(string guid)
    {
        if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo? info) || info == null) return null;
        return info.Metadata.Version.ToString();
    }

    /// <summary>The value of another plugin's setting by its key, or null if the plugin or setting isn't there.</summary>
    internal static string? SettingOf(string guid, string key)
    {
        // The config lives on the plugin's instance, so an entry that was loaded but has no
        // instance gives null, just as a missing one does.
        if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo? info) || info?.Instance == null) return null;
        ConfigFile config = info.Instance.Config;
        // Matches the key alone across every section, so if two sections hold the same key, the
        // first one the enumeration yields wins.
        foreach (ConfigDefinition def in config.Keys)
            if (def.Key == key) return config[def].BoxedValue?.ToString();
        return null;
    }

    internal static void Report()
    {
        List<string> found = new();
        string? azu = VersionOf(AzuWearNTear);
        if (azu != null)
        {
            string? noDamage = SettingOf(AzuWearNTear, "No Weather Damage to buildings");
            // The setting's value is added only when it is found, so a missing setting still
            // reports the version.
            found.Add($"AzuWearNTearPatches {azu} found{(noDamage != null ? ", No Weather Damage to buildings = " + noDamage : "")}. With it on, the game counts every piece as roofed and never builds up roof snow itself (nor applies snow damage); SnowDay's roof snow (Full) looks for open sky itself, above points across each piece's top, which that setting doesn't change");
        }
        string? hearth = VersionOf(HearthBelow);
        if (hearth != null) found.Add($"Hearth Below {hearth} found; nothing in this version depends on it");
        string? seasons = VersionOf(Seasonality);
        if (seasons != null) found.Add($"Seasonality {seasons} found; its weather decides when it snows, which roof snow (Full) and the snow build-up follow, and its season how fast the snow builds up");
        string? potions = VersionOf(PotionsPlus);
        if (potions != null) found.Add($"PotionsPlus {potions} found; it makes arrows and other shots hit the game's blocker layer (for its smoke screens), so your own shots also stop at the invisible floor under your snowshoes, within a few metres of you");
        // When nothing is found, the fixed "none" text is logged. Otherwise the entries are joined
        // by "; " with one closing period, so two found gives "A; B.".
        Logs.Always("Other mods: " + (found.Count == 0 ? "none that SnowDay works with." : string.Join("; ", found.ToArray()) + "."));
    }
}
