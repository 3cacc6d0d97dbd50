using BepInEx.Bootstrap;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;

namespace ZenlaVex;

// Adds this plugin's commands to the terminal's OTHER page when the terminal starts, once.
[HarmonyPatch(typeof(Terminal), "Start")]
internal static class TerminalHelp
{
    internal static bool SortBonusAdded;
    internal static bool MoonPagesAdded;

    [HarmonyPostfix]
    private static void AddToOtherPage(Terminal __instance)
    {
        string text = Text();
        // With no commands added, the OTHER page is left untouched.
        if (text.Length == 0) return;
        foreach (var keyword in __instance.terminalNodes.allKeywords)
        {
            // Only the first "other" keyword is used, matched without regard to case; the loop
            // stops there even if it has no node.
            if (keyword == null || !string.Equals(keyword.word, "other", System.StringComparison.OrdinalIgnoreCase)) continue;
            var node = keyword.specialKeywordResult;
            // The Contains check keeps a second terminal start from adding the text twice.
            if (node != null && !node.displayText.Contains(text))
                node.displayText = node.displayText.TrimEnd() + "\n\n" + text + "\n\n";
            return;
        }
    }

    private static string Text()
    {
        var parts = new List<string>();
        if (SortBonusAdded)
            parts.Add(">SORT BONUS\nTo list moons with the best weather bonus first. SORT NONE puts the order back.");
        if (MoonPagesAdded)
            parts.Add(">MOON NAME\nTo see a moon's " + MoonPageLines() + ". Then CONFIRM or DENY.");
        return string.Join("\n\n", parts);
    }

    // Lists only what the moon pages carry with the installed plugins.
    private static string MoonPageLines()
    {
        var lines = new List<string>();
        if (Chainloader.PluginInfos.ContainsKey("mrov.WeatherRegistry")) lines.Add("weather bonus");
        lines.Add(LevelLoaderDetails.Installed ? "likely loot and interiors" : "likely loot");
        lines.Add("day length");
        lines.Add("dangers");
        // There are always at least three entries, e.g. "likely loot, day length and dangers".
        return string.Join(", ", lines.Take(lines.Count - 1)) + " and " + lines.Last();
    }
}
