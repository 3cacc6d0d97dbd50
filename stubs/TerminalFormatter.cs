// Stand-in for the TerminalFormatter mod (GUID "TerminalFormatter"): it redraws the terminal's
// moons page (the node named "MoonsCatalogue") as a table of TerminalUtils' current levels with the
// chosen preview columns, and the store page (the node named "BuyList") as a boxed title, sections,
// a column header and one row per item with its sale, price and owned count. Each page's text comes
// from its class's GetNodeText, so other mods can patch it. Only what this project's plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TerminalUtils;
using TerminalUtils.Definitions;
using UnityEngine;

namespace TerminalFormatter
{
    [BepInPlugin("TerminalFormatter", "TerminalFormatter", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string MoonsNodeName = "MoonsCatalogue";
        public const string StoreNodeName = "BuyList";
        private static readonly Nodes.Moons MoonsPage = new();
        private static readonly Nodes.Store StorePage = new();

        private void Awake()
        {
            ConfigManager.Init(Config);
            new Harmony("TerminalFormatter").Patch(
                AccessTools.Method(typeof(Terminal), "TextPostProcess", new[] { typeof(string), typeof(TerminalNode) }),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(ReplacePage)));
        }

        // The moons page needs TerminalUtils; without it the game's own page stays.
        private static void ReplacePage(TerminalNode node, ref string __result)
        {
            string page = node?.name switch
            {
                MoonsNodeName when Chainloader.PluginInfos.ContainsKey("mrov.TerminalUtils") => MoonsPage.GetNodeText(node),
                StoreNodeName => StorePage.GetNodeText(node),
                _ => null,
            };
            if (page != null) __result = "\n\n\n" + page + "\n\n";
        }
    }

    public static class ConfigManager
    {
        public static ConfigEntry<bool> ShowNumberedPlanetNames { get; private set; }
        public static ConfigEntry<bool> AlwaysDisplayHiddenMoons { get; private set; }
        public static ConfigEntry<bool> ShowHelpText { get; private set; }

        internal static void Init(ConfigFile config)
        {
            ShowNumberedPlanetNames = config.Bind("Moons", "ShowNumberedPlanetNames", false, "Show moons with their numbers, as in \"41 Experimentation\".");
            AlwaysDisplayHiddenMoons = config.Bind("Moons", "AlwaysDisplayHiddenMoons", false, "List the moons the catalogue hides too.");
            ShowHelpText = config.Bind("General", "ShowHelpText", true, "Show a line on how to use each page.");
        }
    }
}

namespace TerminalFormatter.Nodes
{
    public class Moons
    {
        // "The Company // Buying at N%", then one "* <name>  <column>..." row per listed moon.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetNodeText(TerminalNode node)
        {
            bool numbered = ConfigManager.ShowNumberedPlanetNames?.Value == true;
            bool showHidden = ConfigManager.AlwaysDisplayHiddenMoons?.Value == true;
            var columns = TerminalManager.CurrentPreviewInfoType ?? new List<PreviewInfoType<SelectableLevel>>();
            var nameColumn = columns.FirstOrDefault(c => c.Name.Contains("Name"));
            if (numbered && TerminalManager.PreviewInfoTypes.TryGetValue("NumberedName", out var numberedColumn)) nameColumn = numberedColumn;
            var cellColumns = columns.Where(c => !c.Name.Contains("Name")).ToList();

            var rows = new List<string[]>();
            foreach (var level in TerminalManager.GetCurrentLevels())
            {
                if (MrovLib.LevelHelper.IsHidden(level) && !showHidden) continue;
                if (TerminalUtils.ConfigManager.HideCompanyMoons?.Value == true && MrovLib.LevelHelper.CompanyMoons.Contains(level)) continue;
                string name = nameColumn != null ? nameColumn.Value(level)
                    : numbered ? level.PlanetName : MrovLib.StringResolver.GetNumberlessName(level);
                rows.Add(new[] { name }.Concat(cellColumns.Select(c => c.Value(level))).ToArray());
            }

            var text = new StringBuilder();
            text.Append($"The Company // Buying at {Mathf.RoundToInt(StartOfRound.Instance.companyBuyingRate * 100)}%\n");
            if (ConfigManager.ShowHelpText?.Value == true)
                text.Append("Type ROUTE and a moon's name to fly there, or INFO to read about it.\n");
            string sort = TerminalManager.CurrentSortInfoType?.Name;
            if (!string.IsNullOrEmpty(sort) && sort != "None") text.Append($"Sorted by {sort.ToUpperInvariant()}.\n");
            text.Append('\n');

            int[] widths = Enumerable.Range(0, cellColumns.Count + 1).Select(i => rows.Select(r => r[i].Length).DefaultIfEmpty(0).Max()).ToArray();
            int divide = TerminalUtils.ConfigManager.DivideMoons?.Value ?? 0;
            for (int r = 0; r < rows.Count; r++)
            {
                var line = new StringBuilder("* ").Append(rows[r][0].PadRight(widths[0]));
                for (int i = 1; i < rows[r].Length; i++) line.Append("  ").Append(rows[r][i].PadRight(widths[i]));
                text.Append(line.ToString().TrimEnd()).Append('\n');
                if (divide > 0 && (r + 1) % divide == 0 && r < rows.Count - 1) text.Append('\n');
            }
            return text.ToString().TrimEnd();
        }
    }

    public class Store
    {
        // How many of each item the crew owns, by item name; the host sets it.
        public static Dictionary<string, int> Owned { get; } = new(StringComparer.OrdinalIgnoreCase);

        // A boxed title, the credits, then the [ITEMS] section: a "Name  Price  Owned" header and
        // one "* <item>  (-N%)  $N  ×N" row per item on sale.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetNodeText(TerminalNode node)
        {
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            var items = terminal?.buyableItemsList ?? new Item[0];
            var rows = items.Select((item, i) =>
            {
                int sale = terminal.itemSalesPercentages != null && i < terminal.itemSalesPercentages.Length ? terminal.itemSalesPercentages[i] : 100;
                return (Name: item.itemName, Sale: sale < 100 ? $"(-{100 - sale}%)" : "", Price: "$" + item.creditsWorth * sale / 100,
                    Owned: "×" + (Owned.TryGetValue(item.itemName, out int n) ? n : 0));
            }).ToList();
            int nameWidth = Math.Max(4, rows.Select(r => r.Name.Length).DefaultIfEmpty(0).Max());
            int saleWidth = rows.Select(r => r.Sale.Length).DefaultIfEmpty(0).Max();
            int priceWidth = Math.Max(5, rows.Select(r => r.Price.Length).DefaultIfEmpty(0).Max());

            const string title = "COMPANY STORE";
            var text = new StringBuilder();
            text.Append('╔').Append('═', title.Length + 4).Append("╗\n");
            text.Append("║  ").Append(title).Append("  ║\n");
            text.Append('╚').Append('═', title.Length + 4).Append("╝\n");
            if (terminal != null) text.Append($"You have ${terminal.groupCredits} to spend.\n");
            if (ConfigManager.ShowHelpText?.Value == true)
                text.Append("Type BUY and an item's name to order it, or INFO to read about it.\n");
            text.Append("\n[ITEMS]\n");
            string saleGap = saleWidth > 0 ? new string(' ', saleWidth) + "  " : "";
            string header = "  " + "Name".PadRight(nameWidth) + "  " + saleGap + "Price".PadLeft(priceWidth) + "  Owned";
            text.Append(header).Append('\n');
            text.Append("  ").Append('-', header.Length - 2).Append('\n');
            foreach (var row in rows)
            {
                string sale = saleWidth > 0 ? row.Sale.PadLeft(saleWidth) + "  " : "";
                text.Append("* ").Append(row.Name.PadRight(nameWidth)).Append("  ").Append(sale)
                    .Append(row.Price.PadLeft(priceWidth)).Append("  ").Append(row.Owned).Append('\n');
            }
            return text.ToString().TrimEnd();
        }
    }
}
