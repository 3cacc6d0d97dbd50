using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace ZenlaVex;

// Restyles the ship's map screen description after the game sets it: each labelled line is colored,
// the multipliers are shown as percentages and the text may shrink and wrap to fit the panel.
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetMapScreenInfoToCurrentLevel))]
internal static class ShipScreen
{
    // The smallest share of its size the font may shrink to.
    private const float SmallestScale = 0.5f;

    // The screen's colors.
    private const string NameColor = "#FFFFFF";
    private const string TextColor = "#D8F0F0";
    private const string ValueColor = "#FFD24D";
    private const string AmountColor = "#8CFF8C";
    private const string NoChange = "+0%";

    // A monitor line is its label up to the first colon (labels are letters and spaces, so weather
    // shorts with colons in their name stay put) and the value after it.
    private static readonly Regex Label = new(@"^(?<label>[A-Za-z][A-Za-z ]{0,20}:)(?<value>.*)$");
    // One location's two multipliers, value first, and whatever sits between them.
    private static readonly Regex Multipliers = new(@"(?<value>＄|\$)x(?<valueNumber>[\d.,]+)(?<gap>\s+)(?<amount>▼)x(?<amountNumber>[\d.,]+)");

    // A low priority, so this runs after other postfixes and paints the screen's final text.
    [HarmonyPostfix, HarmonyPriority(-100)]
    private static void Restyle(StartOfRound __instance)
    {
        try
        {
            var screen = __instance.screenLevelDescription;
            if (screen == null || string.IsNullOrEmpty(screen.text)) return;
            // Runs before the text check, so the screen is fitted even when the text needs no
            // change.
            Fit(screen);
            var restyled = Colored(screen.text, __instance.currentLevel);
            // Set only on a change, so an unchanged screen isn't assigned again.
            if (restyled != screen.text) screen.text = restyled;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"ShipScreen: couldn't restyle the ship's monitor: {e.Message}");
        }
    }

    // Lets the screen wrap and shrink its font down to SmallestScale, so long text stays on the panel.
    // Done once, since auto sizing stays on afterwards.
    private static void Fit(TMPro.TextMeshProUGUI screen)
    {
        // Auto sizing already on means the screen was fitted, and its sizes are left as they are.
        if (screen.enableAutoSizing) return;
        // The current size becomes the ceiling, so the font only ever shrinks.
        screen.fontSizeMax = screen.fontSize;
        screen.fontSizeMin = screen.fontSize * SmallestScale;
        screen.enableWordWrapping = true;
        screen.enableAutoSizing = true;
    }

    private static string Colored(string text, SelectableLevel level)
    {
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].Trim().Length == 0 || lines[i].Contains("<color=")) continue; // paint exactly once
            var match = Label.Match(lines[i]);
            if (!match.Success)
            {
                lines[i] = Wrap(TextColor, lines[i]);
                continue;
            }
            var label = match.Groups["label"].Value;
            var value = match.Groups["value"].Value;
            string color;
            // Labels are compared without regard to case, colon included; the label keeps its own
            // casing and stays uncolored.
            switch (label.ToUpperInvariant())
            {
                case "ORBITING:":
                    color = NameColor;
                    break;
                case "WEATHER:":
                    // Tags are stripped first, so a name already colored still matches "None".
                    var name = Regex.Replace(value, "<[^>]*>", "").Trim();
                    color = WeatherLook.ColorOf(level, name);
                    // "None" is shown as Clear.
                    if (name == "None") value = " Clear"; // keep the source's leading space
                    break;
                case "MULTIPLIERS:":
                    value = Percents(value);
                    color = null; // each number was dressed when it was rewritten
                    break;
                default:
                    color = TextColor;
                    break;
            }
            lines[i] = label + (color == null ? value : Wrap(color, value));
        }
        return string.Join("\n", lines);
    }

    // "＄x1.1 ▼x1.4" becomes "＄+10% ▼+40%", each share in its own color and left out when it rounds to
    // no change. Text that doesn't match stays as it is.
    private static string Percents(string value)
    {
        return Multipliers.Replace(value, match =>
        {
            var valueShare = Percent(match.Groups["valueNumber"].Value);
            var amountShare = Percent(match.Groups["amountNumber"].Value);
            var shares = new System.Collections.Generic.List<string>(2);
            // "＄x1.0 ▼x1.4" keeps only "▼+40%".
            if (valueShare != NoChange) shares.Add(Wrap(ValueColor, match.Groups["value"].Value + valueShare));
            if (amountShare != NoChange) shares.Add(Wrap(AmountColor, match.Groups["amount"].Value + amountShare));
            if (shares.Count == 0) return Wrap(TextColor, "none"); // both readings can round to nothing
            // The original spacing between the two stays.
            return string.Join(match.Groups["gap"].Value, shares);
        });
    }

    // A multiplier as a signed whole percentage, rounded away from zero, or the raw text when it doesn't parse.
    private static string Percent(string multiplier)
    {
        // "1,25" reads as 1.25. A number with both a comma and a dot won't parse and is shown raw.
        if (!float.TryParse(multiplier.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
            return $"x{multiplier}"; // read them raw rather than say nothing
        // Zero formats as "+0" to match NoChange. 1.125 gives +13% and 0.875 gives -13%, while
        // 1.004 gives +0 and is dropped.
        return ((int)Math.Round((parsed - 1f) * 100f, MidpointRounding.AwayFromZero)).ToString("+0;-0;+0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Empty text stays bare, so no empty tags are written.
    /// </summary>
    private static string Wrap(string color, string text) => string.IsNullOrEmpty(text) ? text : $"<color={color}>{text}</color>";
}
