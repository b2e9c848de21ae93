/*
 * Registers the Snow Day tab with the optional menu mod. Each choice or toggle writes straight
 * into a config value and returns a short status text for the menu to show.
 */
using System;
using System.Runtime.CompilerServices;

namespace SnowDay;

/// <summary>
/// In its own type so the ModMenu API is never named unless that mod loaded.
/// </summary>
internal static class MenuHooks
{
    internal const string Guid = "zenlebex.lethalcompany.modmenu";
    private const string Tab = "Snow Day";

    /// <summary>
    /// NoInlining keeps the menu API references inside this method, so callers are not compiled
    /// against them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        // The option index is cast straight to the mode enum, so the order Auto, On, Off must
        // match that enum's values.
        ModMenu.MenuApi.Choice(Tab, "Snow", new[] { "Auto", "On", "Off" }, i =>
        {
            Plugin.Season.Mode.Value = (HolidayShared.ChristmasMode)i;
            return "snow " + Plugin.Season.Mode.Value;
        }, true, false, null,
            "Auto follows the host's date, December 1 through January 6 inclusive.");
        ModMenu.MenuApi.Choice(Tab, "Amount", Enum.GetNames(typeof(SnowAmount)), i =>
        {
            // The cast goes through byte, the same width HostState packs the amount into.
            Settings.Amount.Value = (SnowAmount)(byte)i;
            return Settings.Amount.Value.ToString();
        }, true);
        ModMenu.MenuApi.Choice(Tab, "This moon", new[] { "Snow here", "Skip here" }, i =>
        {
            string moon = Settings.SceneName;
            // Without a current scene name there is no moon to mark, so nothing changes.
            if (moon.Length == 0) return "select a moon first";
            Settings.SetSkipped(moon, i == 1);
            return moon + (i == 1 ? " skipped" : " enabled");
        }, true);
        // Index 0 clears the test date, and each other entry is the override for the option at the
        // same position.
        string[] dates = { "", "12-24", "02-01" };
        ModMenu.MenuApi.Choice(Tab, "Test date", new[] { "Real date", "24 Dec", "1 Feb" }, i =>
        {
            Plugin.Season.TestDate.Value = dates[i];
            // The status shown is the season's own explanation of its current state.
            return Plugin.Season.Why;
        }, true);
        ModMenu.MenuApi.Toggle(Tab, "Show snow (F8)", () => Settings.Show.Value, on =>
        {
            Settings.Show.Value = on;
            return on ? "snow visible" : "snow hidden";
        });
        // As with the other enum choices, the index is cast back to the enum, so names from
        // Enum.GetNames line up only while values run 0, 1, 2 in declaration order.
        ModMenu.MenuApi.Choice(Tab, "Falling snow", Enum.GetNames(typeof(FlakeAmount)), i =>
        {
            Settings.Falling.Value = (FlakeAmount)i;
            return Settings.Falling.Value.ToString();
        });
        ModMenu.MenuApi.Toggle(Tab, "Snow steps", () => Settings.Steps.Value, on =>
        {
            Settings.Steps.Value = on;
            return on ? "snow steps on" : "snow steps off";
        });
        ModMenu.MenuApi.Toggle(Tab, "Entrance lights", () => Settings.EntranceLights.Value, on =>
        {
            Settings.EntranceLights.Value = on;
            return on ? "entrance lights on" : "entrance lights off";
        });
        ModMenu.MenuApi.Toggle(Tab, "Extra decor", () => Settings.ExtraDecor.Value, on =>
        {
            Settings.ExtraDecor.Value = on;
            return on ? "extra decorations on" : "extra decorations off";
        });
        ModMenu.MenuApi.Choice(Tab, "Light brightness",
            Enum.GetNames(typeof(HolidayBrightness)), i =>
            {
                Settings.LightBrightness.Value = (HolidayBrightness)i;
                return Settings.LightBrightness.Value.ToString();
            });
        ModMenu.MenuApi.Choice(Tab, "Quality", Enum.GetNames(typeof(SnowQuality)), i =>
        {
            Settings.Quality.Value = (SnowQuality)i;
            return Settings.Quality.Value.ToString();
        });
        ModMenu.MenuApi.Toggle(Tab, "Suppress flakes in current weather",
            () => WeatherNames.Contains(Settings.MutedWeather.Value, WeatherNames.Current()),
            on =>
            {
                var muted = new System.Collections.Generic.List<string>(
                    Settings.MutedWeather.Value.Split(','));
                string weather = WeatherNames.Current();
                // Removes blank entries and every case-insensitive match of the current weather
                // before re-adding it, so turning it on never duplicates the entry and turning it
                // off removes every copy.
                muted.RemoveAll(x => string.IsNullOrWhiteSpace(x) ||
                    string.Equals(x.Trim(), weather, StringComparison.OrdinalIgnoreCase));
                if (on) muted.Add(weather);
                Settings.MutedWeather.Value = string.Join(",", muted);
                return weather + (on ? " flakes suppressed" : " flakes enabled");
            },
            false, false,
            () => Settings.SceneName.Length == 0 ? "select a moon first" : null,
            "Rainy, Stormy and Flooded always use their own weather.");
    }
}
