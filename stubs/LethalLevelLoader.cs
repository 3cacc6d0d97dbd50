// Stand-in for the LethalLevelLoader mod (GUID "imabatby.lethallevelloader"): an ExtendedLevel for
// each level, with its names, tags, route price and nodes and route state, and dungeon flows (the
// interiors) with a rarity per moon. The host registers custom levels and interiors in
// PatchedContent; when the terminal starts, every level not yet registered is registered as vanilla
// content, and levels without route nodes get them from the terminal's ROUTE keyword.
// Only what this project's plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;

namespace LethalLevelLoader
{
    [BepInPlugin("imabatby.lethallevelloader", "LethalLevelLoader", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("imabatby.lethallevelloader").Patch(AccessTools.Method(typeof(Terminal), "Start"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(TerminalStarted)));
        }

        private static void TerminalStarted(Terminal __instance) => PatchedContent.RegisterLevels(__instance);
    }

    public enum ContentType { Vanilla, Custom, Any }

    public class ContentTag
    {
        public string contentTagName;
        public ContentTag(string name) => contentTagName = name;
    }

    public class ExtendedLevel
    {
        private string _numberlessName, _uniqueName;
        private int _routePrice;
        internal bool PriceSet;

        public ExtendedLevel(SelectableLevel level, ContentType contentType = ContentType.Custom)
        {
            SelectableLevel = level;
            ContentType = contentType;
        }

        public SelectableLevel SelectableLevel { get; }
        public ContentType ContentType { get; set; }
        public List<ContentTag> ContentTags { get; } = new();
        public string ModName { get; set; } = "";
        public string AuthorName { get; set; } = "";
        public bool IsRouteHidden { get; set; }
        public bool IsRouteLocked { get; set; }
        public bool IsRouteRemoved { get; set; }
        // The page asking to confirm the route, and the page that routes.
        public TerminalNode RouteNode { get; set; }
        public TerminalNode RouteConfirmNode { get; set; }

        // The planet name without its leading number, unless set.
        public string NumberlessPlanetName
        {
            get => _numberlessName ?? Regex.Replace(SelectableLevel.PlanetName ?? "", @"^[\d\s\-]+", "").Trim();
            set => _numberlessName = value;
        }

        public string UniqueIdentificationName
        {
            get => _uniqueName ?? (ModName + "." + NumberlessPlanetName).Replace(" ", "");
            set => _uniqueName = value;
        }

        // What the route costs: its nodes' cost once it has them. Setting it sets theirs.
        public int RoutePrice
        {
            get => RouteNode != null ? RouteNode.itemCost : _routePrice;
            set
            {
                _routePrice = value;
                PriceSet = true;
                if (RouteNode != null) RouteNode.itemCost = value;
                if (RouteConfirmNode != null) RouteConfirmNode.itemCost = value;
            }
        }

        // Gives this moon the named interior at the given rarity (0 takes it away).
        public void SetInterior(string dungeonName, int rarity)
        {
            var flow = PatchedContent.ExtendedDungeonFlows.FirstOrDefault(f => string.Equals(f.DungeonName, dungeonName, StringComparison.OrdinalIgnoreCase));
            if (flow == null) PatchedContent.ExtendedDungeonFlows.Add(flow = new ExtendedDungeonFlow(dungeonName));
            flow.LevelRarities[NumberlessPlanetName] = rarity;
        }
    }

    // An interior and its rarity on each moon, by the moon's numberless name.
    public class ExtendedDungeonFlow
    {
        public string DungeonName;
        public Dictionary<string, int> LevelRarities { get; } = new(StringComparer.OrdinalIgnoreCase);
        public ExtendedDungeonFlow(string dungeonName) => DungeonName = dungeonName;
    }

    public class ExtendedDungeonFlowWithRarity
    {
        public ExtendedDungeonFlow extendedDungeonFlow;
        public int rarity;
        public ExtendedDungeonFlowWithRarity(ExtendedDungeonFlow flow, int rarity)
        {
            extendedDungeonFlow = flow;
            this.rarity = rarity;
        }
    }

    public static class PatchedContent
    {
        public static List<ExtendedLevel> ExtendedLevels { get; } = new();
        public static List<ExtendedDungeonFlow> ExtendedDungeonFlows { get; } = new();

        // Adds a level, replacing the one registered for the same SelectableLevel.
        public static ExtendedLevel Register(ExtendedLevel level)
        {
            ExtendedLevels.RemoveAll(e => e.SelectableLevel == level.SelectableLevel);
            ExtendedLevels.Add(level);
            return level;
        }

        // Every level of the round gets an ExtendedLevel (vanilla unless the host registered it) and
        // its route nodes from the terminal. A vanilla level missing from the moons catalogue is a
        // hidden route; one without a clock or spawns is tagged Company.
        internal static void RegisterLevels(Terminal terminal)
        {
            var round = StartOfRound.Instance;
            if (round == null) return;
            var catalogue = terminal.moonsCatalogueList ?? new SelectableLevel[0];
            foreach (var level in round.levels.Where(l => l != null))
            {
                bool company = !level.planetHasTime && !level.spawnEnemiesAndScrap;
                if (!LevelManager.TryGetExtendedLevel(level, out var ext))
                {
                    ext = Register(new ExtendedLevel(level, ContentType.Vanilla) { ModName = "Lethal Company", AuthorName = "Zeekerss" });
                    ext.IsRouteHidden = !company && catalogue.Length > 0 && !catalogue.Contains(level);
                    if (company) ext.ContentTags.Add(new ContentTag("Company"));
                }
                if (ext.RouteNode == null) FindRouteNodes(terminal, level, ext);
            }
        }

        // The ROUTE keyword's page that asks to confirm this level, and its option that routes. A
        // price the host set before keeps over the nodes' own.
        private static void FindRouteNodes(Terminal terminal, SelectableLevel level, ExtendedLevel ext)
        {
            var route = terminal.terminalNodes?.allKeywords.FirstOrDefault(k => k != null && k.word == "route");
            if (route == null) return;
            foreach (var noun in route.compatibleNouns)
            {
                var ask = noun?.result;
                var confirmed = ask?.terminalOptions.Select(o => o?.result).FirstOrDefault(r => r != null && r.buyRerouteToMoon == level.levelID);
                if (confirmed == null) continue;
                int price = ext.RoutePrice;
                ext.RouteNode = ask;
                ext.RouteConfirmNode = confirmed;
                if (ext.PriceSet) ext.RoutePrice = price;
                return;
            }
        }
    }

    public static class LevelManager
    {
        public static bool TryGetExtendedLevel(SelectableLevel selectableLevel, out ExtendedLevel extendedLevel, ContentType contentType = ContentType.Any)
        {
            extendedLevel = selectableLevel == null ? null : PatchedContent.ExtendedLevels.FirstOrDefault(e =>
                e.SelectableLevel == selectableLevel && (contentType == ContentType.Any || e.ContentType == contentType));
            return extendedLevel != null;
        }
    }

    public static class DungeonManager
    {
        // The interiors that can be picked on the level: those with a rarity above 0 there.
        public static List<ExtendedDungeonFlowWithRarity> GetValidExtendedDungeonFlows(ExtendedLevel extendedLevel, bool debugResults)
        {
            var flows = new List<ExtendedDungeonFlowWithRarity>();
            if (extendedLevel == null) return flows;
            foreach (var flow in PatchedContent.ExtendedDungeonFlows)
                if (flow.LevelRarities.TryGetValue(extendedLevel.NumberlessPlanetName, out int rarity) && rarity > 0)
                    flows.Add(new ExtendedDungeonFlowWithRarity(flow, rarity));
            return flows;
        }
    }
}
