/*
 * Reads the current weather of a level from WeatherRegistry. Each method catches any exception and
 * returns false, leaving neutral defaults in its out values.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using WeatherRegistry;

namespace ZenlaVex;

// Everything that needs the WeatherRegistry assembly. Callers only reach a method here after checking
// the plugin is loaded, so the assembly is never needed without it.
internal static class RegistryWeather
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool TryGet(SelectableLevel level, out string name, out string shortName, out float value, out float amount)
    {
        name = shortName = null;
        // Neutral multipliers of 1 mean a failed lookup scales nothing, so SortBonus scores such a
        // moon 1.
        value = amount = 1f;
        try
        {
            var weather = level == null ? null : WeatherManager.GetCurrentWeather(level);
            // If the displayed weather name differs from the weather object's name, the lookup
            // counts as failed.
            if (weather == null || WeatherManager.GetCurrentWeatherName(level, false) != weather.Name)
                return false;
            name = weather.Name;
            shortName = weather.NameShort;
            value = weather.ScrapValueMultiplier;
            amount = weather.ScrapAmountMultiplier;
            return true;
        }
        catch
        {
            return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool TryGetColor(SelectableLevel level, out Color color)
    {
        color = Color.white;
        try
        {
            var weather = level == null ? null : WeatherManager.GetCurrentWeather(level);
            // A weather with no color gradient keeps white.
            if (weather?.ColorGradient == null)
                return false;
            color = weather.Color;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
