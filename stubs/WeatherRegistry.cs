// Stand-in for the WeatherRegistry mod (GUID "mrov.WeatherRegistry"): a registry of weathers, one
// per LevelWeatherType, each with its names, scrap multipliers and colour, which the host may change;
// a level's weather is the registered one for its currentWeather. The plug-in also writes the
// weather's name and multipliers on the ship's monitor. Only what this project's plug-in calls.
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeatherRegistry
{
    [BepInPlugin("mrov.WeatherRegistry", "WeatherRegistry", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("mrov.WeatherRegistry").Patch(
                AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.SetMapScreenInfoToCurrentLevel)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(ShowOnMonitor)));
        }

        // The monitor's WEATHER line names the registered weather, and a MULTIPLIERS line follows.
        private static void ShowOnMonitor(StartOfRound __instance)
        {
            var screen = __instance.screenLevelDescription;
            var weather = WeatherManager.GetCurrentWeather(__instance.currentLevel);
            if (screen == null || weather == null) return;
            var lines = new List<string>(screen.text.Split('\n'));
            for (int i = 0; i < lines.Count; i++)
                if (lines[i].StartsWith("WEATHER:")) lines[i] = "WEATHER: " + weather.Name;
            lines.Add($"MULTIPLIERS: ＄x{Number(weather.ScrapValueMultiplier)} ▼x{Number(weather.ScrapAmountMultiplier)}");
            screen.text = string.Join("\n", lines);
        }

        private static string Number(float value) => value.ToString("0.0#", CultureInfo.InvariantCulture);
    }

    // The four corner colours a weather's name is drawn with.
    public sealed class WeatherGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public WeatherGradient(Color color) => topLeft = topRight = bottomLeft = bottomRight = color;
    }

    public class Weather
    {
        public Weather(string name, string nameShort, LevelWeatherType type, float scrapValue, float scrapAmount)
        {
            Name = name;
            NameShort = nameShort;
            Type = type;
            ScrapValueMultiplier = scrapValue;
            ScrapAmountMultiplier = scrapAmount;
        }

        public string Name { get; set; }
        public string NameShort { get; set; }
        public LevelWeatherType Type { get; set; }
        public float ScrapValueMultiplier { get; set; }
        public float ScrapAmountMultiplier { get; set; }
        // Null for a weather without a colour of its own.
        public WeatherGradient ColorGradient { get; set; }

        // The gradient's colour; setting it gives the weather a plain gradient of that colour.
        public Color Color
        {
            get => ColorGradient?.topLeft ?? Color.white;
            set => ColorGradient = new WeatherGradient(value);
        }
    }

    public static class WeatherManager
    {
        // The registered weathers; a level whose weather type has no entry has no weather here.
        public static Dictionary<LevelWeatherType, Weather> Weathers { get; } = new();

        static WeatherManager() => Reset();

        // Puts back the vanilla weathers.
        public static void Reset()
        {
            Weathers.Clear();
            Add(new Weather("None", "None", LevelWeatherType.None, 1f, 1f));
            Add(new Weather("DustClouds", "Dust", LevelWeatherType.DustClouds, 1.05f, 1.1f) { Color = new Color(0.85f, 0.7f, 0.48f) });
            Add(new Weather("Rainy", "Rain", LevelWeatherType.Rainy, 1.1f, 1.4f) { Color = new Color(0.37f, 0.66f, 1f) });
            Add(new Weather("Stormy", "Storm", LevelWeatherType.Stormy, 1.3f, 1.1f) { Color = new Color(0.7f, 0.55f, 1f) });
            Add(new Weather("Foggy", "Fog", LevelWeatherType.Foggy, 1.15f, 1.2f) { Color = new Color(0.72f, 0.76f, 0.8f) });
            Add(new Weather("Flooded", "Flood", LevelWeatherType.Flooded, 1.25f, 1f) { Color = new Color(0.25f, 0.84f, 0.78f) });
            Add(new Weather("Eclipsed", "Eclipse", LevelWeatherType.Eclipsed, 1.5f, 1.3f) { Color = new Color(1f, 0.3f, 0.3f) });
        }

        // Registers a weather, replacing the one of the same type.
        public static void Add(Weather weather) => Weathers[weather.Type] = weather;

        public static Weather GetCurrentWeather(SelectableLevel level) =>
            level != null && Weathers.TryGetValue(level.currentWeather, out var weather) ? weather : null;

        // The level's weather name, or its short name; the game's own name when none is registered.
        public static string GetCurrentWeatherName(SelectableLevel level, bool useShortName = false)
        {
            if (level == null) return null;
            var weather = GetCurrentWeather(level);
            if (weather == null) return level.currentWeather.ToString();
            return useShortName ? weather.NameShort : weather.Name;
        }
    }
}
