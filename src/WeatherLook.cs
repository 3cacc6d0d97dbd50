/*
 * Turns weather names and weather bonus multipliers into rich text for terminal pages. A weather
 * name takes its colour from a fixed case-insensitive table, then from WeatherRegistry when that
 * plugin is loaded, then from the current theme's Danger colour. Bonus icons take the theme's
 * Money and Info colours. Nothing is cached, so a theme change shows the next time text is built.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ZenlaVex
{
    internal static class WeatherLook
    {
        // A '$' bonus is scrap value, an '▪' one scrap amount.
        internal const string ValueIcon = "$";
        internal const string AmountIcon = "▪";
        static readonly Dictionary<string, string> Colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Vanilla weathers.
            ["Rainy"] = "#5EA8FF",
            ["Stormy"] = "#B48CFF",
            ["Foggy"] = "#B8C2CC",
            ["Flooded"] = "#3FD6C8",
            ["Eclipsed"] = "#FF4D4D",
            // Spacing and capitalisation have both appeared in the game's own
            // prices and the registry mod's display names.
            ["DustClouds"] = "#D9B27C",
            ["Dust Clouds"] = "#D9B27C",
            ["Earthquakes"] = "#C99A5B",
            ["Forsaken"] = "#E0405A",
            ["Hallowed"] = "#FF9A3C",
            // Modded weathers.
            ["Hurricane"] = "#7FD4FF",
            ["Minefield"] = "#FF7A45",
            ["Blackout"] = "#9A9AB0",
            ["Snowfall"] = "#E6F2FF",
            ["Blizzard"] = "#CFE8FF",
            ["Heatwave"] = "#FFB347",
            ["Toxic Smog"] = "#A8E05F",
            ["Meteor Shower"] = "#FFC857",
            ["Solar Flare"] = "#FFE066",
        };
        // Wraps a weather name in its colour.
        internal static string Colored(SelectableLevel level, string name)
        {
            // A null or empty name is returned unchanged, with no colour tags.
            if (string.IsNullOrEmpty(name)) return name;
            return "<color=" + ColorOf(level, name) + ">" + name + "</color>";
        }

        // Combined weathers take the first part with a known colour, then the
        // registry's colour, else the theme's danger colour.
        internal static string ColorOf(SelectableLevel level, string name)
        {
            string color;
            // "Rainy + Eclipsed" takes Rainy's blue and "Foggy > Stormy" takes Foggy's grey,
            // because the first part found in the table wins. The lookup ignores case, so "rainy"
            // also matches.
            foreach (var part in name.Split(new[] { '+', '>', '/' }))
                if (Colors.TryGetValue(part.Trim(), out color)) return color;
            Color registered;
            // The registry is asked only when no part of the name is in the table and the plugin
            // is loaded. It is asked by level, not by name.
            if (Chainloader.PluginInfos.ContainsKey("mrov.WeatherRegistry") &&
                RegistryWeather.TryGetColor(level, out registered))
                return "#" + ColorUtility.ToHtmlStringRGB(registered);
            return TerminalLook.Palette.Danger;
        }

        internal static string BonusIcons(float value, float amount)
        {
            var palette = TerminalLook.Palette;
            var parts = new List<string>(2);
            int valueBonus = Percent(value);
            int amountBonus = Percent(amount);

            // Each bonus is shown only when it rounds to a non-zero percent, with its sign. Value
            // 1.25 and amount 0.9 give "$+25%" in the Money colour and "▪-10%" in the Info colour,
            // separated by a space. Two 1.0 multipliers give an empty string.
            if (valueBonus != 0) parts.Add(string.Format("<color={0}>{1}{2:+0;-0}%</color>", palette.Money, ValueIcon, valueBonus));
            if (amountBonus != 0) parts.Add(string.Format("<color={0}>{1}{2:+0;-0}%</color>", palette.Info, AmountIcon, amountBonus));
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Halves round away from zero, so 1.125 gives 13 and 0.875 gives -13.
        /// </summary>
        internal static int Percent(float multiplier) =>
            (int)Math.Round((multiplier - 1f) * 100f, MidpointRounding.AwayFromZero);
    }
}
