/*
 * Replaces the moons and store pages that the TerminalFormatter plugin builds, when that plugin is
 * loaded, with tables drawn in one style of heavy and dotted rules, padded columns and colour
 * tags. Apply finds each page's GetNodeText method by reflection and patches it. The moons page is
 * built from scratch in a prefix that skips the original, while the store page is rebuilt in a
 * postfix by parsing the text TerminalFormatter already produced. TerminalLook.DrewModernPage is
 * reset at the start of each patched call and set only after a page is drawn, and HideClassic
 * reads it to decide whether to grey hidden moons on the classic page. MoonListApi lets other mods
 * register checks that hide a moon's details and functions that file moons into labelled groups,
 * with each callback wrapped so an exception gives a fallback value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LethalLevelLoader;
using MrovLib;
using TerminalUtils;
using TerminalUtils.Definitions;
using UnityEngine;

namespace ZenlaVex
{
    /// <summary>
    /// Re-draws TerminalFormatter's MOONS and STORE pages with the same plates, dividers and
    /// columns as the ROUTE pages. TerminalFormatter is found at run time and its page methods
    /// are patched by name; a page whose method isn't found keeps TerminalFormatter's own look.
    /// </summary>
    internal static class ModernPages
    {
        /// <summary>
        /// Every rule is this many marks wide after one leading space, and GroupRule sizes its
        /// dotted tail from it.
        /// </summary>
        private const int RuleWidth = 44;
        /// <summary>
        /// Moon names longer than this are cut by Fit to 17 characters plus an ellipsis.
        /// </summary>
        private const int MaxName = 18;
        /// <summary>
        /// A weather name wider than this makes WeatherCell prefer WeatherRegistry's short name;
        /// whichever name is used is then cut to this width.
        /// </summary>
        private const int MaxWeather = 11;
        /// <summary>
        /// Store item names longer than this are cut to 23 characters plus an ellipsis.
        /// </summary>
        private const int MaxItem = 24;

        /// <summary>
        /// Rule repeats only the first character of these marks.
        /// </summary>
        private const string Strong = "═";
        private const string Light = "·";

        /// <summary>
        /// Matches any rich-text tag, so Visible can measure text as it shows on screen, without
        /// colour or alpha markup.
        /// </summary>
        static readonly Regex Tags = new Regex(@"<[^>]*>");
        /// <summary>
        /// Any store line holding one of these box characters is dropped, since Banner draws its
        /// own title.
        /// </summary>
        static readonly char[] TitleBox = { '╔', '║', '╚' };
        /// <summary>
        /// The column header line is dropped because each section row carries the column titles
        /// instead.
        /// </summary>
        static readonly Regex StoreHeader = new Regex(@"^\s*Name\s+Price\s+Owned\s*$");
        /// <summary>
        /// A section line is an upper-case word or words in square brackets, such as "[UPGRADES]";
        /// the name is captured without the brackets.
        /// </summary>
        static readonly Regex StoreSection = new Regex(@"^\s*\[(?<section>[A-Z][A-Z ]*)\]\s*$");
        /// <summary>
        /// Lines made only of dashes and spaces, with at least three dashes in a row, count as
        /// dividers.
        /// </summary>
        static readonly Regex StoreDivider = new Regex(@"^[\s-]*-{3,}[\s-]*$");
        /// <summary>
        /// Item line: optional "* " bullet, a lazy name, an optional sale, a "$" price and an
        /// optional "×" owned count. For "* Shovel  (-20%)  $24  ×2" the groups are name "Shovel",
        /// sale 20, price 24, owned 2.
        /// </summary>
        static readonly Regex StoreItem = new Regex(
            @"^\s*(?:\*\s+)?(?<name>.*?)(?:\s+\(?-(?<sale>\d+)%\)?)?\s+\$(?<price>\d+)(?:\s+×(?<owned>\d+))?\s*$");

        /// <summary>
        /// Assembly of TerminalFormatter's plugin instance, set by Apply; the patches that read it
        /// through NodeText and FormatterSetting are installed only after it is set.
        /// </summary>
        static Assembly _formatter;
        /// <summary>
        /// True when WeatherRegistry is loaded, which makes WeatherCell read weather through
        /// RegistryWeather.
        /// </summary>
        static bool _weatherRegistry;
        /// <summary>
        /// Keeps Warn to one log line for the life of the process, however many pages fail.
        /// </summary>
        static bool _warned;

        /// <summary>
        /// Returns without patching when TerminalFormatter isn't loaded or has no instance. Each
        /// page is patched on its own, so a missing moons method doesn't stop the store patch.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            if (!Chainloader.PluginInfos.TryGetValue("TerminalFormatter", out PluginInfo info) ||
                info.Instance == null)
            {
                return;
            }
            // The plugin's types are looked up by name in the assembly that holds its instance.
            _formatter = info.Instance.GetType().Assembly;
            _weatherRegistry = Chainloader.PluginInfos.ContainsKey("mrov.WeatherRegistry");

            // Each lookup gives null when the class or its GetNodeText(TerminalNode) overload is
            // absent.
            MethodInfo moons = NodeText("Moons");
            MethodInfo store = NodeText("Store");
            if (moons != null)
            {
                // Harmony runs postfixes even when a prefix skipped the original. HideClassic
                // returns at once when a Modern page was drawn, so it only changes
                // TerminalFormatter's own page. Priority.First runs it before other postfixes on
                // the same method.
                h.Patch(moons,
                    prefix: new HarmonyMethod(typeof(ModernPages), nameof(DrawMoons)),
                    postfix: new HarmonyMethod(typeof(ModernPages), nameof(HideClassic)) { priority = Priority.First });
            }
            if (store != null)
            {
                // The store uses a postfix rather than a prefix because StorePage needs
                // TerminalFormatter's finished text as its input; Priority.First makes it parse
                // that text before other postfixes run.
                h.Patch(store, postfix: new HarmonyMethod(typeof(ModernPages), nameof(DrawStore))
                    { priority = Priority.First });
            }
            // One warning covers either lookup failing.
            if (moons == null || store == null)
            {
                Plugin.Log.LogWarning("ModernPages: TerminalFormatter's layout changed, so a Modern page"
                    + " shows TerminalFormatter's own");
            }
        }

        static MethodInfo NodeText(string node)
        {
            // Passing false makes GetType return null for a missing type instead of throwing.
            Type type = _formatter.GetType("TerminalFormatter.Nodes." + node, false);
            return type == null
                ? null
                : AccessTools.Method(type, "GetNodeText", new[] { typeof(TerminalNode) });
        }

        /// <summary>
        /// Returning false skips TerminalFormatter's method and keeps __result; returning true lets
        /// it run. The flag is reset first so a true left by an earlier page can't make HideClassic
        /// skip this one. If MoonsPage throws, the flag stays false, the original runs, and
        /// HideClassic then greys its hidden moons.
        /// </summary>
        static bool DrawMoons(ref string __result)
        {
            TerminalLook.DrewModernPage = false;
            if (!TerminalLook.ModernPages)
            {
                return true;
            }
            try
            {
                __result = MoonsPage();
                TerminalLook.DrewModernPage = true;
                return false;
            }
            catch (Exception e)
            {
                Warn(e);
                return true;
            }
        }

        /// <summary>
        /// For each hidden moon, builds the name and column values TerminalFormatter prints, finds
        /// the row starting with "* " and the name, and swaps each value for a grey "???" padded to
        /// the value's visible width, so later columns keep their place. A price cell "$550" (4
        /// visible) becomes grey "???" plus one space.
        /// </summary>
        static void HideClassic(ref string __result)
        {
            // When no Modern page was drawn, each hidden moon's row on TerminalFormatter's own page
            // is greyed out and its other columns read "???".
            if (TerminalLook.DrewModernPage || string.IsNullOrEmpty(__result))
            {
                return;
            }
            try
            {
                List<PreviewInfoType<SelectableLevel>> columns = TerminalManager.CurrentPreviewInfoType;
                if (columns == null)
                {
                    return;
                }
                // Names come from the NumberedName preview type when that setting is on and the
                // type exists, matching how the classic page prints them.
                bool numbered = FormatterSetting("ShowNumberedPlanetNames");
                string[] lines = __result.Split('\n');
                bool changed = false;
                foreach (SelectableLevel level in TerminalManager.GetCurrentLevels())
                {
                    if (level == null || !MoonListApi.Hides(level))
                    {
                        continue;
                    }
                    string name = null;
                    List<string> cells = new List<string>();
                    foreach (PreviewInfoType<SelectableLevel> info in columns)
                    {
                        if (info.Name.Contains("Name"))
                        {
                            name = (numbered && TerminalManager.PreviewInfoTypes.ContainsKey("NumberedName")
                                ? TerminalManager.PreviewInfoTypes["NumberedName"] : info).Value(level);
                        }
                        else
                        {
                            cells.Add(info.Value(level));
                        }
                    }
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }
                    string start = "* " + name;
                    // Only the first matching line is changed, and the loop then breaks, so a moon
                    // is greyed at most once.
                    for (int i = 0; i < lines.Length; i++)
                    {
                        int at = lines[i].IndexOf(start, StringComparison.Ordinal);
                        if (at < 0)
                        {
                            continue;
                        }
                        int end = at + start.Length;
                        // Rejects a hit that runs on into a longer name, so a moon "Vow" doesn't
                        // match a row "* Vowels".
                        if (end < lines[i].Length && !char.IsWhiteSpace(lines[i][end]))
                        {
                            continue;
                        }
                        // Only text after the name is searched, so a value that also appears
                        // inside the name isn't replaced there.
                        string rest = lines[i].Substring(end);
                        foreach (string cell in cells)
                        {
                            // Empty cells are skipped, because IndexOf with an empty string would
                            // match at position 0. Each cell replaces only its first remaining
                            // occurrence, in column order.
                            int hit = string.IsNullOrEmpty(cell) ? -1 : rest.IndexOf(cell, StringComparison.Ordinal);
                            if (hit >= 0)
                            {
                                rest = rest.Substring(0, hit) + Gray(Unknown)
                                    + new string(' ', Math.Max(0, Visible(cell) - Unknown.Length))
                                    + rest.Substring(hit + cell.Length);
                            }
                        }
                        // Text before the match is kept as is; only the "* name" prefix is wrapped
                        // in grey.
                        lines[i] = lines[i].Substring(0, at) + Gray(start) + rest;
                        changed = true;
                        break;
                    }
                }
                // The lines are joined back only when a row changed, leaving __result otherwise
                // untouched.
                if (changed)
                {
                    __result = string.Join("\n", lines);
                }
            }
            catch (Exception e)
            {
                Warn(e);
            }
        }

        /// <summary>
        /// Also resets the shared flag, so a true from a moons page doesn't carry into the store. A
        /// null StorePage result leaves TerminalFormatter's text in place.
        /// </summary>
        static void DrawStore(ref string __result)
        {
            TerminalLook.DrewModernPage = false;
            if (!TerminalLook.ModernPages || string.IsNullOrEmpty(__result))
            {
                return;
            }
            try
            {
                string page = StorePage(__result);
                if (page == null)
                {
                    return;
                }
                __result = page;
                TerminalLook.DrewModernPage = true;
            }
            catch (Exception e)
            {
                Warn(e);
            }
        }

        /// <summary>
        /// Logs the full exception, stack included, the first time only.
        /// </summary>
        static void Warn(Exception e)
        {
            if (_warned)
            {
                return;
            }
            _warned = true;
            Plugin.Log.LogWarning("ModernPages: couldn't draw a page, so TerminalFormatter's shows instead: " + e);
        }

        /// <summary>
        /// Unlike Colored, this wraps even empty text.
        /// </summary>
        static string Gray(string text)
        {
            return "<color=" + HiddenColor + ">" + text + "</color>";
        }

        // Every moon as one table: the name, the price, the weather, then any other columns
        // TerminalFormatter's settings ask for. Hidden moons show "???" in grey; moons filed in
        // groups by another mod get a labelled rule per group while the list is unsorted.
        static string MoonsPage()
        {
            // Builds rows first, then measures column widths from them, then writes banner,
            // header, rows and footer.
            TerminalPalette palette = TerminalLook.Palette;
            List<PreviewInfoType<SelectableLevel>> columns = TerminalManager.CurrentPreviewInfoType ?? new List<PreviewInfoType<SelectableLevel>>();
            // Price needs both the active column and a "Price" entry in the registry, because row
            // values are read from the registry rather than from the column.
            bool showPrice = columns.Any(info => info.Name == "Price") && TerminalManager.PreviewInfoTypes.ContainsKey("Price");
            bool showWeather = columns.Any(info => info.Name == "Weather");
            // Every other active column is joined into one dimmed cell with two spaces between
            // values.
            List<PreviewInfoType<SelectableLevel>> extra =
                columns.Where(info => !info.Name.Contains("Name") && info.Name != "Price"
                    && info.Name != "Weather").ToList();
            bool numbered = FormatterSetting("ShowNumberedPlanetNames");
            bool showHidden = FormatterSetting("AlwaysDisplayHiddenMoons");

            List<MoonRow> rows = new List<MoonRow>();
            foreach (SelectableLevel level in TerminalManager.GetCurrentLevels())
            {
                // Moons on the ignore list, hidden moons unless the setting asks for them, and
                // company moons when configured are left out.
                if (level == null || Defaults.IgnoreLevels.Contains(StringResolver.GetNumberlessName(level)))
                {
                    continue;
                }
                if (LevelHelper.IsHidden(level) && !showHidden)
                {
                    continue;
                }
                if (TerminalUtils.ConfigManager.HideCompanyMoons.Value
                    && LevelHelper.CompanyMoons.Contains(level))
                {
                    continue;
                }
                // Cost is the route price from LethalLevelLoader, or 0 when the moon has no
                // extended level; it only orders moons within a group.
                MoonRow row = new MoonRow
                {
                    Name = Fit(numbered ? level.PlanetName : StringResolver.GetNumberlessName(level), MaxName),
                    Hidden = MoonListApi.Hides(level),
                    Group = MoonListApi.GroupOf(level),
                    Cost = LevelManager.TryGetExtendedLevel(level, out ExtendedLevel extended, ContentType.Any)
                        && extended != null ? extended.RoutePrice : 0
                };
                if (showPrice)
                {
                    // Hidden rows store a plain "???" here and get their grey at draw time; the
                    // weather cell is greyed now, and hidden rows get no extra columns.
                    row.Price = row.Hidden ? Unknown : TerminalManager.PreviewInfoTypes["Price"].Value(level);
                }
                if (showWeather)
                {
                    row.Weather = row.Hidden ? Gray(Unknown) : WeatherCell(level, out row.Bonus);
                }
                if (extra.Count > 0 && !row.Hidden)
                {
                    row.Extra = string.Join("  ", extra.Select(info => info.Value(level)));
                }
                rows.Add(row);
            }
            string sort = TerminalManager.CurrentSortInfoType?.Name;
            // Grouping applies only while no sort is chosen, so a chosen sort keeps its order.
            bool grouped = MoonListApi.Grouped
                && (string.IsNullOrEmpty(sort) || string.Equals(sort, "None", StringComparison.OrdinalIgnoreCase));
            if (grouped)
            {
                // Groups in order, each group's moons by route cost.
                rows = rows.OrderBy(row => row.Group).ThenBy(row => row.Cost).ToList();
            }
            // Widths use visible length; the minimums fit the "MOON" and "PRICE" titles, and
            // DefaultIfEmpty keeps Max from throwing when no moon is listed. Names "Vow" and
            // "Experimental" give width 12.
            int nameWidth = Math.Max(4, rows.Select(row => Visible(row.Name)).DefaultIfEmpty(0).Max());
            int priceWidth = Math.Max(5, rows.Select(row => Visible(row.Price ?? "")).DefaultIfEmpty(0).Max());

            StringBuilder text = new StringBuilder();
            Banner(text, palette, "MOONS",
                "SORT " + Upper(TerminalManager.CurrentSortInfoType?.Name)
                + " · FILTER " + Upper(TerminalManager.CurrentFilterInfoType?.Name));
            // The buying rate is a fraction, so 0.3 prints as 30%.
            text.Append("  ").Append(RouteDetails.SellingMoons())
                .Append($" buy scrap at {Mathf.RoundToInt(StartOfRound.Instance.companyBuyingRate * 100)}%.\n");
            if (FormatterSetting("ShowHelpText"))
            {
                text.Append("  ").Append(Dim("ROUTE or INFO and a moon's name.")).Append('\n');
            }
            text.Append('\n');

            StringBuilder header = new StringBuilder("  ").Append(PadRight("MOON", nameWidth));
            if (showPrice)
            {
                header.Append("  ").Append(PadLeft("PRICE", priceWidth));
            }
            if (showWeather)
            {
                header.Append("   ").Append("WEATHER");
            }
            text.Append(Dim(header.ToString())).Append('\n');
            Rule(text, Strong, dim: true);

            // When ungrouped, a light rule follows every N rows but never the last row. With N = 3
            // and 7 rows, rules fall after rows 3 and 6; with N = 7 and 7 rows, none.
            int divideEvery = TerminalUtils.ConfigManager.DivideMoons.Value;
            int inRun = 0;
            bool anyBonus = false;
            for (int at = 0; at < rows.Count; at++)
            {
                MoonRow row = rows[at];
                if (grouped)
                {
                    // A group rule starts each new group; the first gets divider false so an
                    // unlabelled first group adds no rule under the header rule.
                    if (at == 0 || rows[at - 1].Group != row.Group)
                    {
                        GroupRule(text, MoonListApi.TitleOf(row.Group), divider: at > 0);
                    }
                }
                // Padding counts visible characters, so the grey tag doesn't push the later
                // columns right.
                StringBuilder line = new StringBuilder("  ").Append(PadRight(row.Hidden ? Gray(row.Name) : row.Name, nameWidth));
                if (showPrice)
                {
                    line.Append("  ").Append(PadLeft(row.Hidden ? Gray(row.Price) : Colored(palette.Money, row.Price), priceWidth));
                }
                if (showWeather)
                {
                    line.Append("   ").Append(row.Weather);
                    if (!string.IsNullOrEmpty(row.Bonus))
                    {
                        line.Append(' ').Append(row.Bonus);
                        anyBonus = true;
                    }
                }
                if (!string.IsNullOrEmpty(row.Extra))
                {
                    line.Append("  ").Append(Dim(row.Extra));
                }
                // TrimEnd drops the padding left when later cells are empty.
                text.Append(line.ToString().TrimEnd()).Append('\n');

                // The counter advances only when the earlier conditions hold, so grouped pages
                // never count rows.
                if (!grouped && divideEvery > 0 && ++inRun == divideEvery && at < rows.Count - 1)
                {
                    inRun = 0;
                    Rule(text, Light, dim: true);
                }
            }
            Rule(text, Strong, dim: true);
            // The legend appears only if some row printed bonus icons.
            if (anyBonus)
            {
                text.Append("  ").Append(Colored(palette.Money, "$")).Append(Dim(" value  "))
                    .Append(Colored(palette.Info, "▪")).Append(Dim(" amount: the weather's scrap bonus")).Append('\n');
            }
            if (TerminalHelp.SortBonusAdded)
            {
                text.Append("  ").Append(Dim("SORT BONUS lists the best-paying moons first.")).Append('\n');
            }
            return text.ToString().TrimEnd();
        }

        // The moon's weather, cut to its column. With WeatherRegistry, its short name when the
        // full one doesn't fit, plus the weather's scrap bonus icons; "Clear" when there is none.
        static string WeatherCell(SelectableLevel level, out string bonus)
        {
            // Without WeatherRegistry, value and amount stay at 1 for BonusIcons.
            bonus = null;
            string name;
            float value = 1f;
            float amount = 1f;
            if (_weatherRegistry)
            {
                // If WeatherRegistry has nothing for the moon, TerminalUtils' weather name is
                // shown dimmed, without colour or bonus.
                if (!RegistryWeather.TryGet(level, out name, out string shortName, out value, out amount))
                {
                    return Dim(Fit(TerminalUtils.Utils.GetWeatherName.GetWeather(level, false) ?? "", MaxWeather));
                }
                if (name.Length > MaxWeather && !string.IsNullOrEmpty(shortName))
                {
                    name = shortName;
                }
            }
            else
            {
                // Without WeatherRegistry the name is the game's weather enum name.
                name = level.currentWeather.ToString();
            }
            // A missing or "None" weather reads "Clear" and leaves bonus null.
            if (string.IsNullOrEmpty(name) || name == "None")
            {
                return Dim("Clear");
            }
            bonus = WeatherLook.BonusIcons(value, amount);
            return WeatherLook.Colored(level, Fit(name, MaxWeather));
        }

        // The store page rebuilt from TerminalFormatter's text: each item's name, sale, price
        // and owned count in aligned columns. A sale reads "-10%" or "(-10%)". Sections become
        // headings with the column titles. Null when no line looks like an item.
        static string StorePage(string formatted)
        {
            // Parses each line into section, item or break rows, then draws them with widths
            // measured over the item rows.
            List<StoreRow> rows = new List<StoreRow>();
            List<string> notes = new List<string>();
            foreach (string raw in formatted.Split('\n'))
            {
                string line = raw.TrimEnd();
                // Lines holding only whitespace count as blank.
                if (line.Trim().Length == 0 || StoreDivider.IsMatch(line))
                {
                    // A blank line or divider after an item becomes a light rule.
                    if (rows.Count > 0 && rows[rows.Count - 1].Kind == StoreRowKind.Item)
                    {
                        rows.Add(new StoreRow { Kind = StoreRowKind.Break });
                    }
                    continue;
                }
                // Title box and column header lines add nothing to the rebuilt page.
                if (line.IndexOfAny(TitleBox) >= 0 || StoreHeader.IsMatch(line))
                {
                    continue;
                }
                Match section = StoreSection.Match(line);
                if (section.Success)
                {
                    // A section heading needs no rule right above it.
                    if (rows.Count > 0 && rows[rows.Count - 1].Kind == StoreRowKind.Break)
                    {
                        rows.RemoveAt(rows.Count - 1);
                    }
                    rows.Add(new StoreRow { Kind = StoreRowKind.Section, Name = section.Groups["section"].Value.Trim() });
                    continue;
                }
                Match item = StoreItem.Match(line);
                // An item needs a non-blank name, so a line the pattern matches with nothing
                // before the sale or price isn't taken as one.
                if (item.Success && item.Groups["name"].Value.Trim().Length > 0)
                {
                    rows.Add(new StoreRow
                    {
                        Kind = StoreRowKind.Item,
                        Name = Fit(item.Groups["name"].Value.Trim(), MaxItem),
                        Sale = item.Groups["sale"].Success ? "-" + item.Groups["sale"].Value + "%" : null,
                        Price = "$" + item.Groups["price"].Value,
                        Owned = item.Groups["owned"].Success
                            ? int.Parse(item.Groups["owned"].Value, CultureInfo.InvariantCulture)
                                .ToString(CultureInfo.InvariantCulture) : null
                    });
                }
                else
                {
                    notes.Add(line.Trim());
                }
            }
            // Trailing breaks are dropped so the page doesn't end with a light rule right above
            // the closing heavy rule.
            while (rows.Count > 0 && rows[rows.Count - 1].Kind == StoreRowKind.Break)
            {
                rows.RemoveAt(rows.Count - 1);
            }
            // Null tells DrawStore nothing was recognised, so TerminalFormatter's page stays.
            if (!rows.Any(row => row.Kind == StoreRowKind.Item))
            {
                return null;
            }

            TerminalPalette palette = TerminalLook.Palette;
            List<StoreRow> items = rows.Where(row => row.Kind == StoreRowKind.Item).ToList();
            // The check above guarantees at least one item, so Max can't throw. Price width uses
            // plain Length since prices hold no tags.
            int nameWidth = Math.Max(12, items.Max(row => Visible(row.Name)));
            int priceWidth = Math.Max(5, items.Max(row => row.Price.Length));
            // Sale and owned columns are drawn only if some item has one.
            bool showSale = items.Any(row => row.Sale != null);
            bool showOwned = items.Any(row => row.Owned != null);

            StringBuilder text = new StringBuilder();
            Banner(text, palette, "COMPANY STORE", null);
            text.Append("  ").Append(Dim("BUY or INFO and an item. Add a number for more.")).Append('\n');
            text.Append('\n');
            foreach (StoreRow row in rows)
            {
                if (row.Kind == StoreRowKind.Break)
                {
                    Rule(text, Light, dim: true);
                    continue;
                }
                StringBuilder line = new StringBuilder("  ");
                if (row.Kind == StoreRowKind.Section)
                {
                    // A section row doubles as the column header: the heading, a blank space as
                    // wide as the sale cell (one space plus 5), then PRICE right-aligned over the
                    // prices.
                    line.Append(Colored(palette.Heading, PadRight(row.Name, nameWidth)));
                    if (showSale)
                    {
                        line.Append(' ').Append(new string(' ', 5));
                    }
                    line.Append("  ").Append(Dim(PadLeft("PRICE", priceWidth)));
                    if (showOwned)
                    {
                        line.Append("  ").Append(Dim("OWNED"));
                    }
                }
                else
                {
                    line.Append(PadRight(row.Name, nameWidth));
                    if (showSale)
                    {
                        // The sale cell is five visible wide, so "-10%" is shown as " -10%".
                        line.Append(' ').Append(PadLeft(row.Sale == null ? "" : Colored(palette.Good, row.Sale), 5));
                    }
                    line.Append("  ").Append(PadLeft(Colored(palette.Money, row.Price), priceWidth));
                    // Rows without an owned count simply end after the price.
                    if (row.Owned != null)
                    {
                        line.Append("  ").Append(PadLeft(Colored(palette.Info, row.Owned), 5));
                    }
                }
                text.Append(line.ToString().TrimEnd()).Append('\n');
            }
            Rule(text, Strong, dim: true);
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Draws a heading-coloured heavy rule, the title with an optional dimmed note four spaces
        /// after it, then another heavy rule.
        /// </summary>
        private static void Banner(StringBuilder text, TerminalPalette palette, string title, string note)
        {
            Rule(text, Strong, dim: false);
            StringBuilder line = new StringBuilder("  ").Append(Colored(palette.Heading, title));
            if (!string.IsNullOrEmpty(note))
            {
                line.Append("    ").Append(Dim(note));
            }
            text.Append(line).Append('\n');
            Rule(text, Strong, dim: false);
        }

        // A dotted rule with the group's label set into it; a group without a label gets a
        // plain dotted rule unless it comes first.
        private static void GroupRule(StringBuilder text, string title, bool divider)
        {
            if (string.IsNullOrEmpty(title))
            {
                if (divider)
                {
                    Rule(text, Light, dim: true);
                }
                return;
            }
            string label = title.ToUpperInvariant();
            // The dot count makes the line as wide as a Rule: label "INNER" gives 44 - 5 - 4 = 35
            // dots, and 4 + 5 + 1 + 35 = 45, the leading space plus 44 marks. Long labels still
            // get 2 dots.
            int width = Math.Max(2, RuleWidth - Visible(label) - 4);
            text.Append(Dim(" ·· " + label + " " + new string('·', width))).Append('\n');
        }

        private static void Rule(StringBuilder text, string mark, bool dim)
        {
            string line = " " + new string(mark[0], RuleWidth);
            text.Append((dim ? Dim(line) : Colored(TerminalLook.Palette.Heading, line))).Append('\n');
        }

        // A Boolean TerminalFormatter setting, read by reflection; false when it can't be found.
        private static bool FormatterSetting(string name)
        {
            // Gives false when the ConfigManager type or the property is missing, or its value
            // isn't a config entry holding a bool.
            return _formatter.GetType("TerminalFormatter.ConfigManager", false)
                ?.GetProperty(name, BindingFlags.Public | BindingFlags.Static)
                ?.GetValue(null) is BepInEx.Configuration.ConfigEntryBase entry && entry.BoxedValue is bool value && value;
        }

        /// <summary>
        /// A null or empty name shows as "NONE".
        /// </summary>
        private static string Upper(string text) => string.IsNullOrEmpty(text) ? "NONE" : text.ToUpperInvariant();
        private static int Visible(string text) => string.IsNullOrEmpty(text) ? 0 : Tags.Replace(text, "").Length;
        /// <summary>
        /// Padding never cuts; text already wider than the width is left as is.
        /// </summary>
        private static string PadRight(string text, int width) => text + new string(' ', Math.Max(0, width - Visible(text)));
        private static string PadLeft(string text, int width) => new string(' ', Math.Max(0, width - Visible(text))) + text;

        private static string Fit(string text, int width)
        {
            // Cuts by string length, keeping width - 1 characters and adding one ellipsis.
            return !string.IsNullOrEmpty(text) && text.Length > width
                ? text.Substring(0, width - 1) + "…" : text;
        }

        private static string Colored(string color, string text)
        {
            // Null or empty text comes back without tags, so it measures and pads as nothing.
            return string.IsNullOrEmpty(text) ? text : "<color=" + color + ">" + text + "</color>";
        }

        private static string Dim(string text)
        {
            // The trailing alpha tag ends the dimming for whatever follows.
            return "<alpha=#99>" + text + "<alpha=#FF>";
        }

        /// <summary>
        /// A break row draws a light rule, a section a heading with column titles, an item one
        /// priced line.
        /// </summary>
        private enum StoreRowKind
        {
            Section, Item, Break
        }

        private sealed class MoonRow
        {
            /// <summary>
            /// Price is plain text while Weather is already tagged; Bonus holds icons printed after
            /// the weather.
            /// </summary>
            internal string Name, Price, Weather, Bonus, Extra;
            internal bool Hidden;
            /// <summary>
            /// Group and Cost only order rows on a grouped page.
            /// </summary>
            internal int Group, Cost;
        }

        private sealed class StoreRow
        {
            internal StoreRowKind Kind;
            /// <summary>
            /// For section rows Name holds the heading; break rows use only Kind.
            /// </summary>
            internal string Name, Sale, Price, Owned;
        }

        /// <summary>
        /// HideClassic pads by this text's length to keep replaced cells at their original width.
        /// </summary>
        private const string Unknown = "???";
        private const string HiddenColor = "#7A7A7A";
    }

    /// <summary>
    /// Lets another mod hide moons' details on the moons page and file the moons in labelled
    /// groups.
    /// </summary>
    public static class MoonListApi
    {
        /// <summary>
        /// A moon counts as hidden as soon as one check returns true, and the checks after it
        /// aren't asked.
        /// </summary>
        static readonly List<Func<SelectableLevel, bool>> Checks = new List<Func<SelectableLevel, bool>>();
        /// <summary>
        /// Only one grouping is kept; each GroupBy call replaces the last.
        /// </summary>
        static Func<SelectableLevel, int> _group;
        static Func<int, string> _title;
        /// <summary>
        /// Separate from ModernPages' flag, so a callback failure is logged once on its own.
        /// </summary>
        static bool _warned;

        /// <summary>Adds a check for moons whose details the page hides. A check that throws
        /// counts as not hidden.</summary>
        public static void HideDetails(Func<SelectableLevel, bool> hidden)
        {
            // Null checks are ignored.
            if (hidden != null)
            {
                Checks.Add(hidden);
            }
        }

        /// <summary>
        /// Files the moons by the number <paramref name="group"/> returns, headed by the label
        /// <paramref name="title"/> returns for it. Grouping applies only while the list is
        /// unsorted.
        /// </summary>
        public static void GroupBy(Func<SelectableLevel, int> group, Func<int, string> title)
        {
            // A null group function turns grouping off; a null title function leaves groups
            // unlabelled.
            _group = group;
            _title = title;
        }

        internal static bool Grouped => _group != null;

        /// <summary>
        /// A check that throws counts as false and the next check is asked.
        /// </summary>
        internal static bool Hides(SelectableLevel level)
        {
            foreach (Func<SelectableLevel, bool> hidden in Checks)
            {
                if (Ask(() => hidden(level), false))
                {
                    return true;
                }
            }
            return false;
        }

        internal static int GroupOf(SelectableLevel level)
        {
            // Every moon is in group 0 without grouping; a throwing callback puts the moon in
            // int.MaxValue.
            return _group == null ? 0 : Ask(() => _group(level), int.MaxValue);
        }

        internal static string TitleOf(int group)
        {
            // The int.MaxValue group, which holds moons whose group callback failed, never gets a
            // label.
            return _title == null || group == int.MaxValue ? null : Ask(() => _title(group), (string)null);
        }

        /// <summary>
        /// Logs the first failure's message for all callbacks together, then quietly returns the
        /// fallback on every later failure.
        /// </summary>
        private static T Ask<T>(Func<T> ask, T fallback)
        {
            try
            {
                return ask();
            }
            catch (Exception e)
            {
                if (!_warned)
                {
                    Plugin.Log.LogWarning("MoonListApi: another mod's moon check failed, so the list shows its"
                        + " own way: " + e.Message);
                }
                _warned = true;
                return fallback;
            }
        }
    }
}
