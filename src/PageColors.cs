using System;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;

namespace ZenlaVex;

// Colors TerminalFormatter's Store and Moons pages. Each page's GetNodeText is patched with a postfix,
// and a page TerminalFormatter doesn't have is skipped with a warning.
internal static class PageColors
{
    private static readonly char[] TitleBox = { '╔', '║', '╚' }; // the store's boxed title
    /// <summary>
    /// Alternatives are tried in order and a match belongs to the first group that succeeds. A sale
    /// tag may carry its parentheses, as in "(-20%)", and BUY or INFO only count as whole words.
    /// </summary>
    private static readonly Regex StoreParts = new("(?<section>\\[[A-Z][A-Z ]*\\])|(?<sale>\\(?-\\d+%\\)?)|(?<price>\\$\\d+)|(?<owned>×\\d+)|(?<command>\\b(?:BUY|INFO)\\b)");
    private static readonly Regex Price = new(@"\$\d+");

    internal static void Apply(Harmony h)
    {
        // Without TerminalFormatter, or before it has an instance, nothing is patched and nothing
        // is logged.
        if (!Chainloader.PluginInfos.TryGetValue("TerminalFormatter", out PluginInfo info) || info.Instance == null)
            return;
        // Page types are looked up by name with throwOnError off, so a missing page comes back as
        // null.
        var assembly = info.Instance.GetType().Assembly;
        Patch(h, assembly.GetType("TerminalFormatter.Nodes.Store", false), nameof(StorePostfix));
        Patch(h, assembly.GetType("TerminalFormatter.Nodes.Moons", false), nameof(MoonsPostfix));
    }

    // Patch the page's GetNodeText, skipping pages TerminalFormatter doesn't have.
    private static void Patch(Harmony h, Type node, string postfix)
    {
        var method = node == null ? null : AccessTools.Method(node, "GetNodeText", new[] { typeof(TerminalNode) });
        if (method != null)
            h.Patch(method, postfix: new HarmonyMethod(typeof(PageColors), postfix));
        else
            Plugin.Log.LogWarning($"PageColors: TerminalFormatter has no {(node == null ? "page" : node.Name)} to color");
    }

    // Title lines take the heading color. On other lines sections and commands take the heading color,
    // sale tags the good color, prices the money color and owned counts the info color.
    private static void StorePostfix(ref string __result)
    {
        if (string.IsNullOrEmpty(__result) || TerminalLook.DrewModernPage) // Modern Pages rewrote it
            return;
        var palette = TerminalLook.Palette;
        var lines = __result.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // A title line is colored whole and skips the regex, so no tags end up nested inside
            // its color.
            lines[i] = lines[i].IndexOfAny(TitleBox) >= 0
                ? Colored(palette.Heading, lines[i])
                : StoreParts.Replace(lines[i], part => Colored(
                    part.Groups["section"].Success || part.Groups["command"].Success ? palette.Heading : part.Groups["sale"].Success ? palette.Good : part.Groups["price"].Success ? palette.Money : palette.Info,
                    part.Value));
        }
        // Splitting and joining on '\n' keeps the line count and any '\r' as they were.
        __result = string.Join("\n", lines);
    }

    // Moons lists each price, so color them as money.
    private static void MoonsPostfix(ref string __result)
    {
        if (string.IsNullOrEmpty(__result) || TerminalLook.DrewModernPage) // Modern Pages rewrote it
            return;
        string money = TerminalLook.Palette.Money;
        __result = Price.Replace(__result, price => Colored(money, price.Value));
    }

    /// <summary>
    /// A TextMeshPro rich text tag; color is a hex string from the palette.
    /// </summary>
    private static string Colored(string color, string text) => $"<color={color}>{text}</color>";
}
