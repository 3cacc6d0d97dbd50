/*
 * Appends help lines for the SORT BONUS and moon-page commands to the terminal's "other" page as a
 * postfix on Terminal.Start. Only the commands whose flags are set get a line, so the features
 * that set them must do so before the terminal starts.
 */
using BepInEx.Bootstrap;
using HarmonyLib;

namespace ZenlaVex
{
    // Adds this mod's commands to the terminal's OTHER help page.
    [HarmonyPatch(typeof(Terminal), "Start")]
    internal static class TerminalHelp
    {
        // Set by the features that add these commands.
        internal static bool SortBonusAdded;
        internal static bool MoonPagesAdded;

        [HarmonyPostfix]
        private static void AddToOtherPage(Terminal __instance)
        {
            string extra = Text();
            // With no flag set nothing is added, not even blank lines.
            if (extra.Length == 0) return;
            // The stock "other" page is the trailing text of its keyword's result.
            foreach (var kw in __instance.terminalNodes.allKeywords)
            {
                // The keyword match ignores case, and only the first "other" keyword is touched
                // because the loop returns after it.
                if (kw == null || !string.Equals(kw.word, "other", System.StringComparison.OrdinalIgnoreCase)) continue;
                var node = kw.specialKeywordResult;
                // The Contains check keeps a repeated Start from appending the same text twice.
                if (node != null && !node.displayText.Contains(extra))
                    node.displayText = node.displayText.TrimEnd() + "\n\n" + extra + "\n\n";
                return;
            }
        }

        private static string Text()
        {
            var help = new System.Collections.Generic.List<string>();
            if (SortBonusAdded) help.Add(">SORT BONUS\nTo list moons with the best weather bonus first. SORT NONE puts the order back.");
            if (MoonPagesAdded) help.Add(">MOON NAME\nTo see a moon's " + MoonPageLines() + ". Then CONFIRM or DENY.");
            return string.Join("\n\n", help);
        }

        private static string MoonPageLines()
        {
            var parts = new System.Collections.Generic.List<string>();
            // With WeatherRegistry loaded and LevelLoaderDetails.Installed true, this reads
            // "weather bonus, likely loot and interiors, day length and dangers". Without either
            // it reads "likely loot, day length and dangers".
            if (Chainloader.PluginInfos.ContainsKey("mrov.WeatherRegistry")) parts.Add("weather bonus");
            parts.Add(LevelLoaderDetails.Installed ? "likely loot and interiors" : "likely loot");
            parts.Add("day length");
            parts.Add("dangers");
            // The list always holds at least three items, so Take and Last always have something
            // to join.
            return string.Join(", ", System.Linq.Enumerable.Take(parts, parts.Count - 1)) +
                   " and " + System.Linq.Enumerable.Last(parts);
        }
    }
}
