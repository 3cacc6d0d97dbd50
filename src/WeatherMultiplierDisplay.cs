using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace ZenlaVex;

// Shows a moon's facts on its route page, the page that asks CONFIRM or DENY: its weather with the
// weather's scrap bonus, the buying rate where scrap is sold, likely loot, interiors, day length and
// dangers. Also names Galetry beside the Company as a buyer, and words the weather bonus for the star map.
internal static class WeatherMultiplierDisplay
{
    // A node with this buyRerouteToMoon is a route page asking CONFIRM or DENY.
    private const int RoutePage = -2;
    // The facts go in above the stock page's closing question.
    private const string Question = "Please CONFIRM or DENY";
    // The plates are ModernPages' plates: one space and 44 strong marks.
    private const int RuleWidth = 44;
    private const char Strong = '═';

    // Patches the text the terminal shows for every node. The help line is promised only once the
    // patch is in place.
    internal static void Apply(Harmony h)
    {
        var target = AccessTools.Method(typeof(Terminal), "TextPostProcess", new[] { typeof(string), typeof(TerminalNode) });
        if (target == null)
        {
            Plugin.Log.LogWarning("WeatherMultiplierDisplay: the terminal's layout changed, so moon pages stay as they are");
            return;
        }
        // Last, so the facts go into the page other mods' postfixes have already drawn.
        h.Patch(target, postfix: new HarmonyMethod(typeof(WeatherMultiplierDisplay), nameof(AddFacts)) { priority = Priority.Last });
        TerminalHelp.MoonPagesAdded = true;
    }

    // The weather's bonus in words, for the star map's SCRAP BONUS and BONUS rows. Value 1.25 and
    // amount 1.4 give "+25% VALUE · +40% AMOUNT"; amount 0.9 alone gives "-10% AMOUNT". A share that
    // rounds to 0%, as WeatherLook's icons round it, is left out, so two 1.0 multipliers give "".
    internal static string BonusText(float value, float amount)
    {
        var parts = new List<string>(2);
        int valueBonus = WeatherLook.Percent(value);
        int amountBonus = WeatherLook.Percent(amount);
        if (valueBonus != 0) parts.Add(valueBonus.ToString("+0;-0", CultureInfo.InvariantCulture) + "% VALUE");
        if (amountBonus != 0) parts.Add(amountBonus.ToString("+0;-0", CultureInfo.InvariantCulture) + "% AMOUNT");
        return string.Join(" · ", parts);
    }

    // Runs on every node's text. Only the returned text changes, never the node, so a page shown
    // again gets its facts once.
    private static void AddFacts(TerminalNode node, ref string __result)
    {
        if (string.IsNullOrEmpty(__result)) return;
        try
        {
            // Any page may name the Company alone as the buyer.
            __result = RouteDetails.NameSellingMoons(__result);
            var level = RouteLevel(node);
            if (level == null) return;
            string facts = Facts(level);
            if (facts.Length == 0) return;
            int at = __result.IndexOf(Question, StringComparison.OrdinalIgnoreCase);
            if (at < 0)
            {
                // A page without the question gets the facts at its end.
                __result = __result.TrimEnd() + "\n\n" + facts + "\n\n";
                return;
            }
            // Inserted at the start of the question's line, so the question stays last.
            at = __result.LastIndexOf('\n', at) + 1;
            __result = __result.Insert(at, facts + "\n\n");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"WeatherMultiplierDisplay: couldn't add a moon's facts to its page: {e.Message}");
        }
    }

    // The moon a route page is for: its displayPlanetInfo is an index into the game's levels.
    private static SelectableLevel RouteLevel(TerminalNode node)
    {
        if (node == null || node.buyRerouteToMoon != RoutePage) return null;
        var round = StartOfRound.Instance;
        if (round == null || round.levels == null) return null;
        int index = node.displayPlanetInfo;
        return index >= 0 && index < round.levels.Length ? round.levels[index] : null;
    }

    // The facts as "LABEL: value" lines, or, with Modern pages on, as a table under a plate with the
    // moon's name. A fact that can't be had leaves out its line; "" when none can.
    private static string Facts(SelectableLevel level)
    {
        var palette = TerminalLook.Palette;
        var facts = new List<Fact>();
        // Without a weather bonus both multipliers stay at 1, so the loot estimate is the plain one.
        Add(facts, Weather(level, out float value, out float amount), null);
        Add(facts, RouteDetails.Selling(level), palette.Good);
        Add(facts, RouteDetails.Loot(level, value, amount), palette.Money);
        if (LevelLoaderDetails.Installed) Add(facts, LevelLoaderDetails.Interiors(level), palette.Info);
        Add(facts, RouteDetails.DayLength(level), palette.Time);
        Add(facts, Dangers(level), palette.Danger);
        if (facts.Count == 0) return "";

        var text = new StringBuilder();
        if (!TerminalLook.ModernPages)
        {
            foreach (var fact in facts) text.Append(fact.Label).Append(": ").Append(fact.Value).Append('\n');
            return text.ToString().TrimEnd();
        }
        int width = facts.Max(fact => fact.Label.Length);
        Rule(text, dim: false);
        text.Append("  ").Append(Colored(palette.Heading, (level.PlanetName ?? level.name).ToUpperInvariant())).Append('\n');
        Rule(text, dim: false);
        foreach (var fact in facts)
            text.Append("  ").Append(Dim(fact.Label.PadRight(width))).Append("  ").Append(fact.Value).Append('\n');
        Rule(text, dim: true);
        return text.ToString().TrimEnd();
    }

    // Splits a "LABEL: value" fact into its two columns and colors the value; a null fact is skipped.
    private static void Add(List<Fact> facts, string fact, string color)
    {
        if (fact == null) return;
        int colon = fact.IndexOf(": ", StringComparison.Ordinal);
        if (colon < 0) return;
        string value = fact.Substring(colon + 2);
        facts.Add(new Fact { Label = fact.Substring(0, colon), Value = color == null ? value : Colored(color, value) });
    }

    // The moon's weather in its color, with WeatherRegistry's scrap bonus icons when that plugin is
    // loaded; "Clear" when there is none. Null when the registry can't name the weather, rather than a
    // false Clear.
    private static string Weather(SelectableLevel level, out float value, out float amount)
    {
        value = amount = 1f;
        string name;
        if (Chainloader.PluginInfos.ContainsKey("mrov.WeatherRegistry"))
        {
            if (!RegistryWeather.TryGet(level, out name, out _, out value, out amount)) return null;
        }
        else
        {
            name = level.currentWeather.ToString();
        }
        if (string.IsNullOrEmpty(name) || name == "None") return "WEATHER: " + Dim("Clear");
        string bonus = WeatherLook.BonusIcons(value, amount);
        return "WEATHER: " + WeatherLook.Colored(level, name) + (bonus.Length > 0 ? " " + bonus : "");
    }

    // The moon's risk grade and the enemies it spawns inside and outside, highest spawn rarity first,
    // read as the star map reads its threats. "DANGERS: risk B; Bracken, Thumper"; null when the
    // level holds neither.
    private static string Dangers(SelectableLevel level)
    {
        var parts = new List<string>(2);
        if (!string.IsNullOrWhiteSpace(level.riskLevel)) parts.Add("risk " + level.riskLevel.Trim());
        string threats = StarMapCatalog.Threats(level);
        if (threats != null) parts.Add(threats);
        return parts.Count == 0 ? null : "DANGERS: " + string.Join("; ", parts);
    }

    // ModernPages' rules, colors and dimming, which it keeps private.
    private static void Rule(StringBuilder text, bool dim)
    {
        string line = " " + new string(Strong, RuleWidth);
        text.Append(dim ? Dim(line) : Colored(TerminalLook.Palette.Heading, line)).Append('\n');
    }

    private static string Colored(string color, string text) =>
        string.IsNullOrEmpty(text) ? text : "<color=" + color + ">" + text + "</color>";

    private static string Dim(string text) => "<alpha=#99>" + text + "<alpha=#FF>";

    private sealed class Fact
    {
        internal string Label, Value;
    }
}
