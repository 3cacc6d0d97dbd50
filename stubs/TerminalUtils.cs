// Stand-in for the TerminalUtils mod (GUID "mrov.TerminalUtils") and the MrovLib library it comes
// with: the moons list's sorts, filters and preview columns by name, the current choice of each,
// the current list of levels, and the typed command SORT <name> (SORT alone lists the sorts). The
// info types are registered when the terminal starts, so patches other mods put on
// RegisterLocalInfoTypes in their Awake take effect. Only what this project's plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TerminalUtils.Definitions;
using UnityEngine;

namespace MrovLib
{
    public static class Defaults
    {
        // Numberless names of levels never listed.
        public static List<string> IgnoreLevels { get; } = new() { "Liquidation" };
    }

    public static class StringResolver
    {
        // "41 Experimentation" gives "Experimentation".
        public static string GetNumberlessName(SelectableLevel level) =>
            level == null ? "" : Regex.Replace(level.PlanetName ?? "", @"^[\d\s\-]+", "").Trim();
    }

    public static class LevelHelper
    {
        private static Terminal _terminal;

        private static Terminal Terminal => _terminal ? _terminal : _terminal = UnityEngine.Object.FindObjectOfType<Terminal>();

        public static List<SelectableLevel> Levels =>
            StartOfRound.Instance?.levels?.Where(l => l != null).ToList() ?? new List<SelectableLevel>();

        // The levels where scrap is sold: no clock and nothing spawns.
        public static List<SelectableLevel> CompanyMoons =>
            Levels.Where(l => !l.planetHasTime && !l.spawnEnemiesAndScrap).ToList();

        // A level the moons catalogue leaves out (a selling moon never counts), or whose route
        // LethalLevelLoader hides.
        public static bool IsHidden(SelectableLevel level)
        {
            if (level == null) return false;
            if (Chainloader.PluginInfos.ContainsKey("imabatby.lethallevelloader")
                && LethalLevelLoader.LevelManager.TryGetExtendedLevel(level, out var ext) && ext.IsRouteHidden)
                return true;
            var catalogue = Terminal?.moonsCatalogueList;
            return catalogue != null && catalogue.Length > 0 && !catalogue.Contains(level) && !CompanyMoons.Contains(level);
        }
    }
}

namespace TerminalUtils.Definitions
{
    // An order for the moons list; the plain one keeps the list as it is.
    public class SortInfoType<T>
    {
        private readonly Func<List<T>, List<T>> _sort;

        public SortInfoType(string name, Func<List<T>, List<T>> sort = null)
        {
            Name = name;
            _sort = sort;
        }

        public string Name { get; }
        public virtual List<T> Sort(List<T> inputList) => _sort == null ? inputList : _sort(inputList);
    }

    // Which levels the moons list keeps; the plain one keeps them all.
    public class FilterInfoType<T>
    {
        private readonly Func<T, bool> _keep;

        public FilterInfoType(string name, Func<T, bool> keep = null)
        {
            Name = name;
            _keep = keep;
        }

        public string Name { get; }
        public virtual List<T> Filter(List<T> inputList) => _keep == null ? inputList : inputList.Where(_keep).ToList();
    }

    // A column of the moons list: its text for one level.
    public class PreviewInfoType<T>
    {
        private readonly Func<T, string> _value;

        public PreviewInfoType(string name, Func<T, string> value)
        {
            Name = name;
            _value = value;
        }

        public string Name { get; }
        public virtual string Value(T item) => _value(item) ?? "";
    }
}

namespace TerminalUtils.Utils
{
    public static class GetWeatherName
    {
        // The level's weather: WeatherRegistry's name when that is loaded, else the game's; "" when
        // clear. Parenthesized reads "(Rainy)".
        public static string GetWeather(SelectableLevel level, bool parenthesized)
        {
            if (level == null) return "";
            string name = Chainloader.PluginInfos.ContainsKey("mrov.WeatherRegistry")
                ? WeatherRegistry.WeatherManager.GetCurrentWeatherName(level, false)
                : level.currentWeather.ToString();
            if (string.IsNullOrEmpty(name) || name == "None") return "";
            return parenthesized ? "(" + name + ")" : name;
        }
    }
}

namespace TerminalUtils
{
    [BepInPlugin("mrov.TerminalUtils", "TerminalUtils", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            ConfigManager.Init(Config);
            var harmony = new Harmony("mrov.TerminalUtils");
            harmony.Patch(AccessTools.Method(typeof(Terminal), "Start"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(TerminalStarted)));
            harmony.Patch(AccessTools.Method(typeof(Terminal), "ParsePlayerSentence"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(SortCommand)));
        }

        private static void TerminalStarted(Terminal __instance)
        {
            TerminalManager.Terminal = __instance;
            TerminalManager.RegisterLocalInfoTypes();
        }

        // SORT <name> picks that sort and shows the moons list again; SORT alone, or an unknown
        // name, lists the sorts.
        private static bool SortCommand(Terminal __instance, ref TerminalNode __result)
        {
            string text = __instance.screenText.text;
            string typed = text.Substring(Math.Max(0, text.Length - __instance.textAdded));
            var words = typed.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray())).Where(w => w.Length > 0).ToArray();
            if (words.Length == 0 || words[0] != "sort") return true;
            var moons = __instance.terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == "moons")?.specialKeywordResult;
            if (words.Length > 1 && TerminalManager.SortInfoTypes.TryGetValue(words[1], out var sort) && moons != null)
            {
                TerminalManager.CurrentSortInfoType = sort;
                __result = moons;
                return false;
            }
            var note = ScriptableObject.CreateInstance<TerminalNode>();
            note.name = "SortList";
            note.clearPreviousText = true;
            note.displayText = "Sort the moons list with SORT and one of: "
                + string.Join(", ", TerminalManager.SortInfoTypes.Keys.Select(k => k.ToUpperInvariant()))
                + ".\nThe list is sorted by " + (TerminalManager.CurrentSortInfoType?.Name ?? "None").ToUpperInvariant() + " now.\n\n";
            __result = note;
            return false;
        }
    }

    public static class ConfigManager
    {
        public static ConfigEntry<bool> HideCompanyMoons { get; private set; }
        // A divider after every this many moons; 0 for none.
        public static ConfigEntry<int> DivideMoons { get; private set; }

        internal static void Init(ConfigFile config)
        {
            HideCompanyMoons = config.Bind("Moons", "HideCompanyMoons", false, "Leave the moons where scrap is sold off the moons list.");
            DivideMoons = config.Bind("Moons", "DivideMoons", 0, "Put a divider after every this many moons (0 for none).");
        }
    }

    public static class TerminalManager
    {
        public static Dictionary<string, SortInfoType<SelectableLevel>> SortInfoTypes { get; } = new(StringComparer.OrdinalIgnoreCase);
        public static Dictionary<string, FilterInfoType<SelectableLevel>> FilterInfoTypes { get; } = new(StringComparer.OrdinalIgnoreCase);
        public static Dictionary<string, PreviewInfoType<SelectableLevel>> PreviewInfoTypes { get; } = new(StringComparer.OrdinalIgnoreCase);
        public static SortInfoType<SelectableLevel> CurrentSortInfoType { get; set; }
        public static FilterInfoType<SelectableLevel> CurrentFilterInfoType { get; set; }
        // The columns the moons list shows, in order.
        public static List<PreviewInfoType<SelectableLevel>> CurrentPreviewInfoType { get; set; }
        public static Terminal Terminal { get; internal set; }

        // Registers (or registers again) the built-in info types and keeps the current choices by
        // name. Not inlined, so patches on it run.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterLocalInfoTypes()
        {
            Sort(new("None"));
            Sort(new("Name", list => list.OrderBy(MrovLib.StringResolver.GetNumberlessName, StringComparer.OrdinalIgnoreCase).ToList()));
            Sort(new("Price", list => list.OrderBy(RoutePrice).ToList()));
            FilterInfoTypes["None"] = new FilterInfoType<SelectableLevel>("None");
            Preview(new("Name", MrovLib.StringResolver.GetNumberlessName));
            Preview(new("NumberedName", level => level.PlanetName));
            Preview(new("Price", level => "$" + RoutePrice(level)));
            Preview(new("Weather", level => Utils.GetWeatherName.GetWeather(level, false)));
            Preview(new("Difficulty", level => level.riskLevel));

            CurrentSortInfoType = CurrentSortInfoType != null && SortInfoTypes.TryGetValue(CurrentSortInfoType.Name, out var sort) ? sort : SortInfoTypes["None"];
            CurrentFilterInfoType = CurrentFilterInfoType != null && FilterInfoTypes.TryGetValue(CurrentFilterInfoType.Name, out var filter) ? filter : FilterInfoTypes["None"];
            CurrentPreviewInfoType = (CurrentPreviewInfoType?.Select(p => p.Name) ?? new[] { "Name", "Price", "Weather" })
                .Where(PreviewInfoTypes.ContainsKey).Select(n => PreviewInfoTypes[n]).ToList();
        }

        private static void Sort(SortInfoType<SelectableLevel> sort) => SortInfoTypes[sort.Name] = sort;
        private static void Preview(PreviewInfoType<SelectableLevel> preview) => PreviewInfoTypes[preview.Name] = preview;

        // The moons list: the selling moons, the moons catalogue, then the round's other levels
        // (hidden ones), less the ignored ones, then filtered and sorted as currently chosen.
        public static List<SelectableLevel> GetCurrentLevels()
        {
            var terminal = Terminal ? Terminal : UnityEngine.Object.FindObjectOfType<Terminal>();
            var catalogue = terminal != null ? terminal.moonsCatalogueList : new SelectableLevel[0];
            var levels = MrovLib.LevelHelper.CompanyMoons.Concat(catalogue).Concat(MrovLib.LevelHelper.Levels)
                .Where(l => l != null && !MrovLib.Defaults.IgnoreLevels.Contains(MrovLib.StringResolver.GetNumberlessName(l)))
                .Distinct().ToList();
            if (CurrentFilterInfoType != null) levels = CurrentFilterInfoType.Filter(levels);
            if (CurrentSortInfoType != null) levels = CurrentSortInfoType.Sort(levels);
            return levels;
        }

        // What routing to the level costs: the cost on the ROUTE keyword's page for it; 0 without.
        internal static int RoutePrice(SelectableLevel level)
        {
            var terminal = Terminal ? Terminal : UnityEngine.Object.FindObjectOfType<Terminal>();
            var route = terminal?.terminalNodes?.allKeywords.FirstOrDefault(k => k != null && k.word == "route");
            var ask = route?.compatibleNouns.Select(n => n?.result).FirstOrDefault(node => node != null
                && node.terminalOptions.Any(o => o?.result != null && o.result.buyRerouteToMoon == level.levelID));
            return ask?.itemCost ?? 0;
        }
    }
}
