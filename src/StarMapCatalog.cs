/*
 * Turns the host's loaded levels into a sorted list of star map entries and a matching set of
 * orbital bodies. InitIntegrations runs first and caches reflected members of optional plugins.
 * BuildCatalog then walks StartOfRound.levels and drops levels that have no clock and no spawns,
 * or that are removed, left out, hidden or locked. For each remaining level it works out price,
 * tier and cluster, applies StarMap.cfg moon overrides, and fills in weather and panel telemetry.
 * A second pass regroups mod moons by how many share a mod key, and the list is sorted by cluster,
 * price and name. ResolveBodies reads that finished list, so it has to run after BuildCatalog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using LethalLevelLoader;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System.Runtime.CompilerServices;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace ZenlaVex;

/// <summary>
/// Live moon catalog for the star map. Reads the host's loaded levels and route nodes, weather from Weather Registry when present, tier, lock and price
/// from BaconCards or the moon list when present, LethalLevelLoader state and mod attribution, and StarMap.cfg overrides for positions, sizes, speeds,
/// orbits and groups. Missing entries fill from the built in grouping, so an install with nothing extra is unchanged.
/// </summary>
internal static class StarMapCatalog
{
    /// <summary>
    /// Compared with SelectableLevel.name, the asset name, not the shown planet name. BuildCatalog
    /// and BuildSingleMoon both treat a level with this name as the company moon.
    /// </summary>
    private const string CompanyLevelName = "CompanyBuildingLevel";
    /// <summary>
    /// Also compared with SelectableLevel.name. BuildCatalog also accepts a short name of
    /// "Galetry". Either match sets IsSellingMoon and IsGaletry while isCompany stays false, so the
    /// moon keeps a normal tier, price and cluster here.
    /// </summary>
    private const string GaletryLevelName = "GaletryLevel";

    /// <summary>
    /// Used only when LethalLevelLoader is absent; with it,
    /// StarMapLllBridge.IsHiddenByTerminalUtils alone decides. The comparer is case-insensitive, so
    /// "artifice" also matches.
    /// </summary>
    private static readonly HashSet<string> VanillaHiddenMoons = new(StringComparer.OrdinalIgnoreCase) { "Artifice", "Embrion", "Liquidation" };

    // Vanilla routes that orbit the same world. StarMap.cfg can override or remove every line.
    private static readonly Dictionary<string, string> DefaultSameBodyPairs = new(StringComparer.OrdinalIgnoreCase)
    {
        { "Glimmer", "Cosmocos" },
        { "Centrus", "Filitrios" },
        { "Roart", "Junic" },
        { "Vindict", "Utril" },
        { "Glace", "Polarus" },
    };

    // The built in lore systems: each body and the moons that orbit it.
    private static readonly LoreSystem[] LoreSystems = new LoreSystem[]
    {
        new LoreSystem { Body = "No Service", Label = "GAS GIANT: NO SERVICE", Style = "gas", Order = 0,
            Orbit = Hx(0x70F094), A = Hx(0x47C766), B = Hx(0x1A5C2E), Accent = Hx(0x9EFFB8), Ring = true, Tilt = 0.28f,
            Moons = new[] { "Vow", "March", "Adamance", "Bonemoren" } },
        new LoreSystem { Body = "Big Grin", Label = "GAS GIANT: BIG GRIN", Style = "gas", Order = 1,
            Orbit = Hx(0xF5B352), A = Hx(0xE68A38), B = Hx(0x75380F), Accent = Hx(0xFFD68A), Ring = true, Tilt = 0.26f,
            Moons = new[] { "Experimentation", "Assurance", "AB-17 Facility", "AB-17" } },
        new LoreSystem { Body = "Cherry", Label = "CHERRY", Style = "volcanic", Order = 2, BodySize = 2.0f,
            Orbit = Hx(0xFF7A8E), A = Hx(0xD6455A), B = Hx(0x5A1424), Accent = Hx(0xFF9AA6),
            Moons = new[] { "Quasara", "Fremist" } },
        new LoreSystem { Body = "Spectator", Label = "SPECTATOR", Style = "ice", Order = 3, BodySize = 2.0f,
            Orbit = Hx(0x9EE8FF), A = Hx(0xBFD6E6), B = Hx(0x5E7A90), Accent = Hx(0xFFFFFF),
            Moons = new[] { "Rend", "Dine", "Spectator" } },
        new LoreSystem { Body = "Happy Canyon", Label = "HAPPY CANYON", Style = "banded", Order = 4, BodySize = 2.1f,
            Orbit = Hx(0xFFD25A), A = Hx(0xF2C14E), B = Hx(0x8A5A14), Accent = Hx(0xFFE9A8),
            Moons = new[] { "Vacuity", "Titan", "Offense" } },
        new LoreSystem { Body = "Summer Lodge", Label = "SUMMER LODGE", Style = "banded", Order = 5, BodySize = 2.1f,
            Orbit = Hx(0xFF8A5A), A = Hx(0xD9552E), B = Hx(0x6B2210), Accent = Hx(0xFFA070),
            Moons = new[] { "Arcadia", "Embrion", "Artifice" } },
        new LoreSystem { Body = "Gig", Label = "GIG", Style = "cratered", Order = 6, BodySize = 1.9f,
            Orbit = Hx(0xC8C8C0), A = Hx(0xA8A8A0), B = Hx(0x4A4A46), Accent = Hx(0xD8D8D0),
            Moons = new[] { "Synthesis" } },
        new LoreSystem { Body = "Dorwin Asteroid Belt", Label = "DORWIN ASTEROID BELT", Style = "gas", Order = 7, BodySize = 2.1f,
            Orbit = Hx(0xFF6A5A), A = Hx(0xC8362E), B = Hx(0x5A1210), Accent = Hx(0xFF7A5A),
            Moons = new[] { "Dope", "Pelagia", "Phaedra" } },
        new LoreSystem { Body = null, Label = "NOWHERE", Style = "gas", Order = 8,
            Orbit = Hx(0xB8A6FF), Moons = new[] { "Ganymedes", "Solarius Station", "Cesspool" } },
    };

    /// <summary>
    /// One built-in orbital system: a central body plus the short names of the moons around it.
    /// BuildLoreMoons flattens these into per-moon defaults, and ResolveBodies turns every system
    /// with a non-null Body into a StarMapBody.
    /// </summary>
    private sealed class LoreSystem
    {
        /// <summary>
        /// Null gives the moons a shared cluster and label but no central body: their OrbitBody
        /// stays null and ResolveBodies skips the system.
        /// </summary>
        public string Body;
        /// <summary>
        /// Cluster heading for the system's moons in Mod grouping, and in Tier grouping without
        /// progression. Also copied into the body's Label and Group.
        /// </summary>
        public string Label;
        /// <summary>
        /// Style string passed straight through to StarMapBody.Style; this class never reads it.
        /// </summary>
        public string Style;
        /// <summary>
        /// Becomes the moons' ClusterGroup, so a lower Order sorts the system earlier in the
        /// finished list.
        /// </summary>
        public int Order;
        /// <summary>
        /// The body's orbit line colour, and the TierColor its moons take when they are grouped by
        /// system.
        /// </summary>
        public Color Orbit;
        /// <summary>
        /// Main body colour, copied into StarMapBody.Color.
        /// </summary>
        public Color A;
        /// <summary>
        /// Dark body colour, copied into StarMapBody.ColorDark.
        /// </summary>
        public Color B;
        /// <summary>
        /// Accent colour. ResolveBodies also uses its RGB with alpha 0.62 as the ring colour.
        /// </summary>
        public Color Accent;
        /// <summary>
        /// Systems that leave this unset get no ring.
        /// </summary>
        public bool Ring;
        /// <summary>
        /// Copied into RingTilt; zero when a system leaves it unset.
        /// </summary>
        public float Tilt;
        /// <summary>
        /// Systems that set no BodySize get 2.3, the same size ResolveBodies gives generated mod
        /// bodies.
        /// </summary>
        public float BodySize = 2.3f;
        /// <summary>
        /// Matched case-insensitively against each level's resolved short name. A name listed in
        /// two systems ends up with the later system's defaults.
        /// </summary>
        public string[] Moons;
    }

    /// <summary>
    /// Per-moon values copied out of its LoreSystem. Kept in VanillaLoreMoons, keyed by short name.
    /// </summary>
    private sealed class LoreMoonDefaults
    {
        /// <summary>
        /// Null for moons of the bodiless system; otherwise the moon's orbit body.
        /// </summary>
        public string OrbitBody;
        /// <summary>
        /// The system's Order, later used as the moon's ClusterGroup.
        /// </summary>
        public int GroupOrder;
        /// <summary>
        /// The system's Label, later used as the moon's ClusterLabel.
        /// </summary>
        public string GroupLabel;
        /// <summary>
        /// The system's Orbit colour, later used as the moon's TierColor.
        /// </summary>
        public Color Color;
        /// <summary>
        /// From LoreMoonSize, applied to every lore moon whatever the grouping mode.
        /// </summary>
        public float SizeScale;
    }

    /// <summary>
    /// Unpacks a 0xRRGGBB integer into an opaque Color by dividing each 8-bit channel by 255; for
    /// example 0xFF8000 gives (1, about 0.502, 0, 1). Bits above the low 24 are ignored.
    /// </summary>
    private static Color Hx(uint v) { return new Color(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f, 1f); }

    /// <summary>
    /// Size factor for a few built-in moons; any other name, or null, gets 1. The trailing comments
    /// give each factor as a percent change from 1.
    /// </summary>
    private static float LoreMoonSize(string moon)
    {
        // Null becomes the empty string, which falls to the default case. Lowercasing makes the
        // match case-insensitive.
        switch ((moon ?? "").ToLowerInvariant())
        {
            case "offense": return 0.82f;      // -18%
            case "adamance": return 1.12f;     // +12%
            case "titan": return 1.18f;        // +18%
            case "artifice": return 1.12f;     // +12%
            case "embrion": return 1.06f;      // +6%
            default: return 1f;
        }
    }

    /// <summary>
    /// Flattens LoreSystems into a case-insensitive map from moon short name to that moon's
    /// defaults.
    /// </summary>
    private static Dictionary<string, LoreMoonDefaults> BuildLoreMoons()
    {
        var map = new Dictionary<string, LoreMoonDefaults>(StringComparer.OrdinalIgnoreCase);
        foreach (var sys in LoreSystems)
        {
            // Uses the indexer rather than Add, so a moon listed twice does not throw and the last
            // system listing it wins.
            foreach (var m in sys.Moons)
                map[m] = new LoreMoonDefaults { OrbitBody = sys.Body, GroupOrder = sys.Order, GroupLabel = sys.Label, Color = sys.Orbit, SizeScale = LoreMoonSize(m) };
        }
        return map;
    }

    /// <summary>
    /// Must stay below LoreSystems. Static field initializers run in textual order, and
    /// BuildLoreMoons reads LoreSystems, which would still be null if this came first.
    /// </summary>
    private static readonly Dictionary<string, LoreMoonDefaults> VanillaLoreMoons = BuildLoreMoons();

    /// <summary>
    /// Used as the company entry's tier colour in place of GetTierColor.
    /// </summary>
    internal static readonly Color CompanyColor = new(0.95f, 0.97f, 1f, 1f);
    /// <summary>
    /// Indexed by tier 0 to 4 and by the price and risk buckets. GetTierColor clamps into this
    /// range; AssignModGroup and the lone mod bucket use indices 1 to 4 only.
    /// </summary>
    internal static readonly Color[] DefaultTierColors =
    {
        new(0.45f, 0.94f, 0.62f, 1f),
        new(0.35f, 0.85f, 0.95f, 1f),
        new(0.98f, 0.86f, 0.34f, 1f),
        new(1.0f, 0.56f, 0.22f, 1f),
        new(1.0f, 0.32f, 0.36f, 1f),
    };
    /// <summary>
    /// Removes a leading run of digits, spaces and hyphens from a planet name, so "41
    /// Experimentation" becomes "Experimentation".
    /// </summary>
    private static readonly Regex StripLeadingNum = new(@"^[\d\s\-]+", RegexOptions.Compiled);
    /// <summary>
    /// Removes anything between angle brackets, such as rich-text colour tags, from group titles
    /// before they are upper-cased.
    /// </summary>
    private static readonly Regex StripRichTags = new(@"<[^>]*>", RegexOptions.Compiled);

    // BaconCards, reflected, never a hard reference
    private static bool _hasBaconCards;
    /// <summary>
    /// Null until InitIntegrations finds them. Each is null-checked or wrapped in try where used,
    /// so a missing member only disables its own feature.
    /// </summary>
    private static MethodInfo _bcTierOf, _bcIsLocked, _bcNameOf, _bcDiscountedPrice;
    private static FieldInfo _bcTierColors, _bcLeftOut;
    /// <summary>
    /// Static field holding the current run object. It is read on every BuildCatalog call rather
    /// than cached.
    /// </summary>
    private static FieldInfo _bcRunField;
    private static MethodInfo _bcRunScrapBonus, _bcRunFuelDiscount;
    private static FieldInfo _bcRunClearSkies;

    /// <summary>
    /// Set once by InitIntegrations from the plugin list, and chooses which PopulateWeather path
    /// runs.
    /// </summary>
    private static bool _hasWeatherReg;

    // TerminalFormatter, reflected. Its own hidden moon setting, read so a planet it chooses to show is offered too, same as in its own route screens.
    private static bool _hasFormatterHiddenSetting;
    /// <summary>
    /// Null unless the formatter setting was found. It is only called through SafeGetShowHidden,
    /// which guards against both the null and exceptions from the reflected read.
    /// </summary>
    private static Func<bool> _getShowHiddenMoons;

    /// <summary>
    /// Reset to 0 at the start of every BuildCatalog, then read from the reflected run state.
    /// Copied into each entry's ClearSkiesDays.
    /// </summary>
    internal static int ActiveClearSkiesDays { get; private set; }

    /// <summary>
    /// True when some plugin supplies tiers and locks. When false, BuildCatalog derives tiers from
    /// route price and, in Tier grouping, uses the lore, mod and frontier clusters instead.
    /// </summary>
    internal static bool HasTierProgression => _hasBaconCards || MoonListApi.Grouped;

    /// <summary>
    /// Must run before BuildCatalog for optional plugins to be seen. Until then every _has flag is
    /// false and the catalog behaves as on an install with nothing extra. Each integration sits in
    /// its own try, so one failure does not stop the others.
    /// </summary>
    internal static void InitIntegrations()
    {
        // BaconCards, reflected, never a hard reference.
        try
        {
            // Keyed by plugin GUID; when the plugin is not loaded, no reflection is attempted.
            if (Chainloader.PluginInfos.ContainsKey("baconcards"))
            {
                var moonsType = AccessTools.TypeByName("BaconCards.Moons");
                if (moonsType != null)
                {
                    _bcTierOf = AccessTools.Method(moonsType, "TierOf", new[] { typeof(string) });
                    _bcIsLocked = AccessTools.Method(moonsType, "IsLocked", new[] { typeof(string) });
                    _bcNameOf = AccessTools.Method(moonsType, "NameOf", new[] { typeof(SelectableLevel) });
                    _bcDiscountedPrice = AccessTools.Method(moonsType, "DiscountedPrice", new[] { typeof(string), typeof(int) });
                    _bcTierColors = AccessTools.Field(moonsType, "TierColors");
                    _bcLeftOut = AccessTools.Field(moonsType, "LeftOut");
                    // Only TierOf and IsLocked are required. NameOf, DiscountedPrice, TierColors
                    // and LeftOut are optional and null-checked where they are used.
                    _hasBaconCards = _bcTierOf != null && _bcIsLocked != null;
                }
                // The run-state members are looked up on their own, but BuildCatalog only reads
                // them while _hasBaconCards is also true.
                var clientType = AccessTools.TypeByName("BaconCards.Client");
                if (clientType != null)
                {
                    _bcRunField = AccessTools.Field(clientType, "Run");
                    var runType = AccessTools.TypeByName("BaconCards.RunState");
                    if (runType != null)
                    {
                        _bcRunScrapBonus = AccessTools.Method(runType, "ScrapBonus", new[] { typeof(string) });
                        _bcRunFuelDiscount = AccessTools.Method(runType, "FuelDiscount", new[] { typeof(string) });
                        _bcRunClearSkies = AccessTools.Field(runType, "ClearSkiesDays");
                    }
                }
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("StarMap BaconCards link skipped: " + ex.Message); }

        // Only presence is recorded here; the weather reads themselves go through RegistryWeather.
        _hasWeatherReg = Chainloader.PluginInfos.ContainsKey("mrov.WeatherRegistry");
        // TerminalFormatter: its AlwaysDisplayHiddenMoons is its own setting. Reading it lets a planet TF chooses to show get offered too, not just ours.
        try
        {
            if (Chainloader.PluginInfos.TryGetValue("TerminalFormatter", out var tfInfo) && tfInfo?.Instance != null)
            {
                // The config type is resolved inside the plugin's own assembly, and with
                // throwOnError false, so a missing type gives null instead of an exception.
                var configType = tfInfo.Instance.GetType().Assembly.GetType("TerminalFormatter.ConfigManager", false);
                // A static property holding a config entry object; GetValue(null) returns the entry
                // itself, not its value.
                var setting = configType != null ? AccessTools.Property(configType, "AlwaysDisplayHiddenMoons")?.GetValue(null) : null;
                // The entry's generic type is not known here, so its Value property is fetched by
                // name.
                var valProp = setting?.GetType().GetProperty("Value");
                if (setting != null && valProp != null)
                {
                    // Captures the entry rather than its current value, so each call reads the
                    // live setting and a change takes effect on the next catalog build.
                    _getShowHiddenMoons = () => (bool)valProp.GetValue(setting);
                    _hasFormatterHiddenSetting = true;
                }
            }
        }
        catch { }
    }

    /// <summary>Read the full route list off the host's Terminal keywords plus the loaded level catalog. Each entry keeps its live SelectableLevel.</summary>
    internal static List<StarMapMoon> BuildCatalog(Terminal terminal)
    {
        // Code-registered specs changed since the last merge are merged in first.
        StarMapCustom.MergeApiChanges();
        // An empty list, never null, is returned when no round or level array exists yet.
        var list = new List<StarMapMoon>();
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null || sor.levels == null)
            return list;

        // Maps a level ID to the node that asks to confirm a route and to the node that buys it.
        // Both are filled once per build and looked up per level.
        var askMap = new Dictionary<int, TerminalNode>();
        var confirmMap = new Dictionary<int, TerminalNode>();
        IndexRouteNodes(terminal, askMap, confirmMap);

        // BaconCards leave-out list, read defensively.
        string[] leftOut = null;
        // The run object is kept for the per-moon fuel discount and scrap bonus calls below.
        object bcRun = null;
        // Reset before the read, so a missing run or a failed read leaves 0 rather than the
        // previous build's value.
        ActiveClearSkiesDays = 0;
        if (_hasBaconCards)
        {
            try { leftOut = _bcLeftOut == null ? null : _bcLeftOut.GetValue(null) as string[]; } catch { }
            try
            {
                bcRun = _bcRunField == null ? null : _bcRunField.GetValue(null);   // BaconCards.Client.Run
                if (bcRun != null && _bcRunClearSkies != null) ActiveClearSkiesDays = (int)_bcRunClearSkies.GetValue(bcRun);
            }
            catch { }
        }
        // Read once per build. When true, the price-based tiers and the default lore and mod
        // clustering are skipped for every level.
        bool progression = HasTierProgression;
        SelectableLevel current = sor.currentLevel;

        foreach (SelectableLevel level in sor.levels)
        {
            // Null slots in the level array are skipped.
            if (level == null) continue;

            // A level counts as the company moon by asset name, or when it has no clock, no
            // spawns, and "Gordion" anywhere in its planet name, in any case.
            bool isCompany = level.name == CompanyLevelName
                             || (level.planetHasTime == false && level.spawnEnemiesAndScrap == false && (level.PlanetName ?? "").IndexOf("Gordion", StringComparison.OrdinalIgnoreCase) >= 0);

            // LLL's own state and custom terminal name, optional.
            LllMoonFlags lll = StarMapLllBridge.ReadLll(level);
            // The short name is the key for every later lookup: leave-out list, config spec,
            // discovery, lore tables, same-body pairs and sort ties.
            string shortName = ResolveShortName(level, lll);
            // A level whose short name resolves to blank is dropped entirely.
            if (string.IsNullOrWhiteSpace(shortName)) continue;

            // A modded company building the host installed is spotted by TerminalUtils and shown under COMPANY, with its buy rate in the note.
            bool isGaletry = level.name == GaletryLevelName || string.Equals(shortName, "Galetry", StringComparison.OrdinalIgnoreCase);   // third seller, reports under COMPANY
            // Any one of four checks makes a level a selling moon, which later gets a SellingNote
            // with the company buy rate.
            bool isSellingMoon = isCompany || isGaletry || (lll.Found && lll.IsCompanyTagged) || StarMapLllBridge.IsCompanyByTerminalUtils(level);
            // Drops levels that have neither a day clock nor spawns unless they sell scrap. A
            // selling moon with no clock and no spawns is kept.
            if (!isCompany && !isSellingMoon
                && !level.planetHasTime
                && !level.spawnEnemiesAndScrap)
            {
                continue;
            }

            // Case-insensitive exact match of the short name against the leave-out array. A null
            // array skips the check.
            if (leftOut != null && Array.Exists(leftOut, n => string.Equals(n, shortName, StringComparison.OrdinalIgnoreCase))) continue;

            // Each LLL flag counts only when the bridge found the level. A lllPrice of -1 means LLL
            // gave no price.
            bool lllRemoved = lll.Found && lll.IsRemoved;
            bool lllHidden = lll.Found && lll.IsHidden;
            bool lllLocked = lll.Found && lll.IsLocked;
            int lllPrice = lll.Found ? lll.RoutePrice : -1;
            // A removed level is dropped unless it is the company moon.
            if (lllRemoved && !isCompany) continue;

            // Nodes indexed from the Terminal win; LLL's own route and confirm nodes only fill
            // gaps.
            if (!askMap.TryGetValue(level.levelID, out TerminalNode askNode)) askNode = null;
            if (!confirmMap.TryGetValue(level.levelID, out TerminalNode confirmNode)) confirmNode = null;
            if (lll.Found)
            {
                if (askNode == null) askNode = lll.RouteNode;
                if (confirmNode == null) confirmNode = lll.ConfirmNode;
            }
            // Compared by levelID, not by reference.
            bool isCurrent = current != null && current.levelID == level.levelID;

            // Liquidation only shows while it is the current level.
            if (!isCompany && !isCurrent && string.Equals(shortName, "Liquidation", StringComparison.OrdinalIgnoreCase)) continue;

            // Progression first: groups, then locks, then the jar's own price.
            int tier = 0;
            bool isLocked = false;
            string tierLabel = "OPEN";
            // The company moon always gets tier -1, which sorts ahead of every tier 0 moon.
            if (isCompany)
            {
                tier = -1;
                tierLabel = "COMPANY";
            }
            else if (MoonListApi.Grouped)
            {
                // The moon list API is checked before the reflected tier plugin, so it decides
                // tier and lock when both are installed.
                tier = MoonListApi.GroupOf(level);
                isLocked = MoonListApi.Hides(level);
                string title = MoonListApi.TitleOf(tier);
                // An empty title falls back to "OPEN" for tier 0 or below, otherwise "TIER n". A
                // title is stripped of rich-text tags and upper-cased.
                tierLabel = !string.IsNullOrEmpty(title) ? StripRichTags.Replace(title, "").ToUpperInvariant() : (tier <= 0 ? "OPEN" : string.Format("TIER {0}", tier));
                // Any title starting with OPEN, such as "Open moons", is shortened to plain
                // "OPEN".
                if (tierLabel.StartsWith("OPEN", StringComparison.OrdinalIgnoreCase)) tierLabel = "OPEN";
            }
            else if (_hasBaconCards)
            {
                // A failed reflected call leaves the moon at tier 0 and unlocked rather than
                // dropping it.
                try { tier = (int)_bcTierOf.Invoke(null, new object[] { shortName }); } catch { tier = 0; }
                try { isLocked = (bool)_bcIsLocked.Invoke(null, new object[] { shortName }); } catch { isLocked = false; }
                tierLabel = tier <= 0 ? "OPEN" : string.Format("TIER {0}", tier);
            }
            else if (MoonListApi.Hides(level)) isLocked = true;   // no progression installed, the hidden list still decides what is locked
            // Applied after every progression branch, so an LLL lock cannot be undone by
            // progression.
            if (!isCompany && lllLocked) isLocked = true;          // a mod declared its own planet locked right in its terminal keyword

            // PlanetName keeps its leading number; the trimmed short name is used only when
            // PlanetName is blank.
            string fullName = string.IsNullOrWhiteSpace(level.PlanetName) ? shortName : level.PlanetName.Trim();

            // StarMap.cfg first, it can mark a seeded moon hidden until routed.
            CustomMoonSpec cfg;
            // Looks up the spec by either name. cfg stays null when neither has a section, and
            // every later use of cfg checks for that.
            StarMapCustom.TryGetMoon(shortName, fullName, out cfg);
            bool discovered = StarMapDiscovery.IsDiscovered(shortName);
            // Both parts are needed: HasHiddenUntilRouted says the key was set, and
            // HiddenUntilRouted is its value.
            bool hiddenUntilRouted = cfg != null && cfg.HasHiddenUntilRouted && cfg.HiddenUntilRouted;
            // The built-in hidden list counts only when LLL is absent; otherwise only the
            // TerminalUtils check reports hidden moons.
            bool tuReported = StarMapLllBridge.IsHiddenByTerminalUtils(level) || (!StarMapLllBridge.HasLll && VanillaHiddenMoons.Contains(shortName));

            bool hideUntilReveal = lllHidden || tuReported;
            // A null setting counts as off.
            bool showAllMoons = StarMap.ShowAllMoons != null && StarMap.ShowAllMoons.Value;
            // && binds tighter than ||, so this means ShowAllMoons, or else the formatter's own
            // setting when it was found.
            bool showHidden = showAllMoons || _hasFormatterHiddenSetting && SafeGetShowHidden();
            // A config hidden-until-routed moon ignores the formatter setting. Only ShowAllMoons,
            // being the current level, or being discovered reveals it.
            if (!isCompany && hiddenUntilRouted && !showAllMoons && !isCurrent && !discovered) continue;
            // A reported hidden planet clears once it is current or discovered, or once BaconCards has it unlocked in a tier.
            if (!isCompany && hideUntilReveal && !showHidden && !isCurrent && !discovered
                && (!_hasBaconCards || tier <= 0 || isLocked || lllLocked)) continue;
            // Drops an LLL-locked moon only when no progression is installed. With progression,
            // the moon stays in and is marked through isLocked.
            if (!isCompany && lllLocked && !showHidden && !isCurrent && !progression) continue;   // a modded terminal LOCK keyword
            // Locked moons are kept only when ShowAllMoons or ShowLockedMoons is on.
            if (isLocked && !showAllMoons && !StarMap.ShowLockedMoons.Value) continue;

            // Price sources in order: none for the company moon, then LLL's price, then the
            // confirm node's cost, then the ask node's cost. A negative cost is skipped, and 0 is
            // the fallback.
            int price = 0;
            if (isCompany) price = 0;
            else if (lllPrice >= 0) price = lllPrice;        // the mod's own price
            else if (confirmNode != null && confirmNode.itemCost >= 0) price = confirmNode.itemCost;
            else if (askNode != null && askNode.itemCost >= 0) price = askNode.itemCost;

            // BaconCards for whatever it knows better: its curses can change the actual cost, and its scrap mark-up and run-start fuel
            // discount ride along as info.
            int displayPrice = price, fuelDiscountPct = 0;
            int cardScrapBonusPct = 0;
            if (!isCompany && _hasBaconCards)
            {
                try
                {
                    // Only a positive base price goes through the discount, so free routes stay 0.
                    // The undiscounted value is kept as OriginalPrice.
                    if (_bcDiscountedPrice != null && price > 0) displayPrice = (int)_bcDiscountedPrice.Invoke(null, new object[] { shortName, price });
                    if (bcRun != null && _bcRunFuelDiscount != null) fuelDiscountPct = (int)_bcRunFuelDiscount.Invoke(bcRun, new object[] { shortName });
                    if (bcRun != null && _bcRunScrapBonus != null) cardScrapBonusPct = (int)_bcRunScrapBonus.Invoke(bcRun, new object[] { shortName });
                }
                catch { }
            }

            // No progression installed: tiers read free-to-paid by what the route itself costs.
            if (!isCompany && !progression)
            {
                // Buckets by displayed price: for example, 600 is not below 550 but is below 850,
                // so it becomes tier 2 "PAID $$". Exactly 1300 or more is tier 4.
                if (displayPrice <= 0) { tier = 0; tierLabel = "FREE"; }
                else if (displayPrice < 550) { tier = 1; tierLabel = "LOW $"; }
                else if (displayPrice < 850) { tier = 2; tierLabel = "PAID $$"; }
                else if (displayPrice < 1300) { tier = 3; tierLabel = "HIGH $$$"; }
                else { tier = 4; tierLabel = "EXTREME"; }
            }

            StarMapGrouping grouping = StarMap.EffectiveGrouping;
            // Tier and tier label are the cluster defaults; the grouping switch below replaces
            // them per mode.
            int clusterGroup = tier;
            string clusterLabel = tierLabel;
            // The company moon uses CompanyColor; everything else starts from GetTierColor and may
            // be recoloured by grouping or config.
            Color tierColor = isCompany ? CompanyColor : GetTierColor(tier);
            bool hasCustomPosition = false;
            float customX = 0f, customY = 0f;
            float sizeScale = 1f, orbitSpeedMult = 1f;
            string orbitBody = null;
            bool hasCustomOrbit = false, hasCustomGroup = false;
            // A moon is vanilla if it is the company moon, unknown to LLL, not tagged as a custom
            // mod by LLL, or listed in the lore tables.
            bool isVanilla = isCompany || !lll.Found || !lll.IsCustomMod || VanillaLoreMoons.ContainsKey(shortName);
            // metaKey / metaName come from LLL when present (works for any pack LLL classifies, including unnamed ones)
            ExtractModInfo(lll, shortName, isVanilla, out string metaKey, out string metaName);
            LoreMoonDefaults loreMoon = null;
            // The company moon is never treated as a lore moon, even if its name appears in a
            // system.
            bool isLoreMoon = !isCompany && VanillaLoreMoons.TryGetValue(shortName, out loreMoon);
            // A lore moon's size and orbit body apply in every grouping mode. Setting
            // hasCustomOrbit keeps the second pass from replacing the body with a mod name.
            if (isLoreMoon)
            {
                sizeScale = loreMoon.SizeScale;
                orbitBody = loreMoon.OrbitBody;
                hasCustomOrbit = orbitBody != null;
            }
            if (isCompany)
            {
                clusterGroup = -1;
                clusterLabel = "COMPANY";
            }
            else switch (grouping)
            {
                case StarMapGrouping.Price:
                    // Uses the same thresholds as the no-progression tiers, but the middle paid
                    // bucket is labelled "MID $$" and colours always come from DefaultTierColors.
                    if (displayPrice <= 0) { clusterGroup = 0; clusterLabel = "FREE"; tierColor = DefaultTierColors[0]; }
                    else if (displayPrice < 550) { clusterGroup = 1; clusterLabel = "LOW $"; tierColor = DefaultTierColors[1]; }
                    else if (displayPrice < 850) { clusterGroup = 2; clusterLabel = "MID $$"; tierColor = DefaultTierColors[2]; }
                    else if (displayPrice < 1300) { clusterGroup = 3; clusterLabel = "HIGH $$$"; tierColor = DefaultTierColors[3]; }
                    else { clusterGroup = 4; clusterLabel = "EXTREME"; tierColor = DefaultTierColors[4]; }
                    break;
                case StarMapGrouping.Risk:
                    // Buckets by the level's raw risk string; see AssignRiskGroup.
                    AssignRiskGroup(level.riskLevel, out clusterGroup, out clusterLabel, out tierColor);
                    break;
                case StarMapGrouping.Mod:
                {
                    // A null ShowOrbitalSystems setting counts as on, so lore systems cluster
                    // together unless it is set false.
                    if (isLoreMoon && (StarMap.ShowOrbitalSystems == null || StarMap.ShowOrbitalSystems.Value))
                    {
                        clusterGroup = loreMoon.GroupOrder;
                        clusterLabel = loreMoon.GroupLabel;
                        tierColor = loreMoon.Color;
                    }
                    else
                    {
                        AssignModGroup(metaKey, metaName, isVanilla, out clusterGroup, out clusterLabel, out tierColor);
                    }
                    break;
                }
                // Every non-company moon starts in one bucket, 99, until a config group below
                // moves it.
                case StarMapGrouping.Custom:
                    clusterGroup = 99;
                    clusterLabel = "UNGROUPED";
                    tierColor = DefaultTierColors[0];
                    break;
                // Covers Tier grouping. With progression installed nothing changes, so the cluster
                // stays the progression tier and its label.
                default:
                    if (!progression)
                    {
                        if (isLoreMoon && (StarMap.ShowOrbitalSystems == null || StarMap.ShowOrbitalSystems.Value))
                        {
                            clusterGroup = loreMoon.GroupOrder;
                            clusterLabel = loreMoon.GroupLabel;
                            tierColor = loreMoon.Color;
                        }
                        else
                        {
                            // Only a non-vanilla moon with a mod key gets its own mod cluster
                            // here; the rest fall back to the frontier clusters.
                            if (!isVanilla && !string.IsNullOrEmpty(metaKey))
                            {
                                AssignModGroup(metaKey, metaName, false, out clusterGroup, out clusterLabel, out tierColor);
                            }
                            else if (tier == 0) { clusterGroup = 20; clusterLabel = "FRONTIER · FREE"; }
                            else
                            {
                                // Frontier clusters take 20 plus the price tier: for example, tier
                                // 2 becomes cluster 22, "HIGH RISK · PAID". That keeps them after
                                // the lore systems, which use 0 to 8.
                                clusterGroup = 20 + tier;
                                clusterLabel = tier == 1 ? "LOW PAID" : tier == 2 ? "HIGH RISK · PAID" : tier == 3 ? "HAZARD · PAID" : "EXTREME";
                            }
                        }
                    }
                    break;
            }

            // StarMap.cfg per moon overrides on top of the built in values.
            string sameBodyAs = DefaultSameBodyPairs.TryGetValue(shortName, out string pairedWith) ? pairedWith : null;
            string subtitle = null;
            bool hasLane = false;
            int lane = 0;
            bool hasPhase = false;
            float phase = 0f;
            float orbitDistance = 1f;
            bool hideOrbit = false;
            bool hasOrbitColor = false;
            Color orbitColor = Color.white;
            // Each override replaces only the value it sets; unset keys keep the built-in or lore
            // values chosen above.
            if (cfg != null)
            {
                if (cfg.HasPosition)
                {
                    hasCustomPosition = true;
                    customX = cfg.X;
                    customY = cfg.Y;
                }
                // Replaces the lore size factor as well as the default of 1.
                if (cfg.HasSize) sizeScale = cfg.Size;
                if (cfg.HasSpeed) orbitSpeedMult = cfg.Speed;
                // Can also turn off selling for a moon the detection above marked as selling.
                if (cfg.HasSelling) isSellingMoon = cfg.IsSelling;
                // A null SameBodyAs keeps the built-in pair; a blank one clears it.
                if (cfg.SameBodyAs != null) sameBodyAs = string.IsNullOrWhiteSpace(cfg.SameBodyAs) ? null : cfg.SameBodyAs;
                if (!string.IsNullOrWhiteSpace(cfg.Subtitle)) subtitle = cfg.Subtitle;
                if (cfg.HasLane) { hasLane = true; lane = cfg.Lane; }
                if (cfg.HasPhase) { hasPhase = true; phase = cfg.Phase; }
                if (cfg.HasOrbitDistance) orbitDistance = cfg.OrbitDistance;
                if (cfg.HasHideOrbit) hideOrbit = cfg.HideOrbit;
                if (cfg.HasOrbitColor) { hasOrbitColor = true; orbitColor = cfg.OrbitColor; }
                // A config orbit body wins over a lore one, and marks the orbit as custom for the
                // second pass.
                if (!string.IsNullOrWhiteSpace(cfg.OrbitBody)) { orbitBody = cfg.OrbitBody; hasCustomOrbit = true; }
                // Config groups apply only in Tier and Custom grouping, and never to the company
                // moon.
                if (!isCompany && !string.IsNullOrWhiteSpace(cfg.Group)
                    && (grouping == StarMapGrouping.Auto || grouping == StarMapGrouping.Custom))
                {
                    hasCustomGroup = true;
                    clusterLabel = cfg.Group.ToUpperInvariant();
                    // The order comes from a matching [Group] spec when there is one. Otherwise it
                    // is hashed into 20 to 69; for example, a hash of -1234 gives 1234 % 50 = 34,
                    // so cluster 54.
                    if (StarMapCustom.TryGetGroup(cfg.Group, out CustomGroupSpec groupSpec))
                    {
                        clusterGroup = groupSpec.Order;
                        if (groupSpec.HasColor) tierColor = groupSpec.Color;
                    }
                    else clusterGroup = 20 + Math.Abs(StarMapArt.StableHash(cfg.Group)) % 50;
                }
            }

            // Price holds the displayed, discounted value that the sort and later pass read;
            // OriginalPrice keeps the route's own cost. RouteAskNode prefers the ask node and
            // falls back to the confirm node.
            StarMapMoon entry = new StarMapMoon
            {
                Level = level,
                LevelId = level.levelID,
                FullName = fullName,
                ShortName = shortName,
                RiskGrade = string.IsNullOrWhiteSpace(level.riskLevel) ? (isCompany ? "Safe" : "?") : level.riskLevel.Trim(),
                Price = displayPrice,
                OriginalPrice = price,
                FuelDiscountPct = fuelDiscountPct,
                CardScrapBonusPct = cardScrapBonusPct,
                ClearSkiesDays = ActiveClearSkiesDays,
                IsCompany = isCompany,
                IsSellingMoon = isSellingMoon,
                IsGaletry = isGaletry,
                IsCurrent = isCurrent,
                IsLocked = isLocked,
                IsVanilla = isVanilla,
                Tier = tier,
                TierLabel = tierLabel,
                TierColor = tierColor,
                ClusterGroup = clusterGroup,
                ClusterLabel = clusterLabel,
                HasCustomPosition = hasCustomPosition,
                CustomX = customX,
                CustomY = customY,
                SizeScale = sizeScale,
                OrbitBody = orbitBody,
                OrbitSpeedMult = orbitSpeedMult,
                SameBodyAs = sameBodyAs,
                Subtitle = subtitle,
                HasLane = hasLane,
                Lane = lane,
                HasPhase = hasPhase,
                Phase = phase,
                OrbitDistance = orbitDistance,
                HideOrbit = hideOrbit,
                HasOrbitColor = hasOrbitColor,
                OrbitColor = orbitColor,
                HiddenUntilRouted = hiddenUntilRouted,
                HasCustomOrbit = hasCustomOrbit,
                HasCustomGroup = hasCustomGroup,
                ModKey = metaKey,
                ModDisplayName = metaName,
                RouteAskNode = askNode ?? confirmNode,
            };
            if (isSellingMoon)
            {
                // The buy rate is a fraction, so 0.8 becomes "BUYS SCRAP AT 80%".
                int pct = Mathf.RoundToInt(sor.companyBuyingRate * 100f);
                entry.SellingNote = string.Format("BUYS SCRAP AT {0}%", pct);
            }
            // Weather must come first: the telemetry's loot estimate uses ScrapValueMult and
            // ScrapAmountMult, and its danger note reads the weather fields.
            PopulateWeather(entry);
            PopulateTelemetry(entry, lll);
            list.Add(entry);
        }

        // Pass 2: a mod with two or more moons gets a system body named after the mod; a lone mod moon goes to a shared bucket
        // when grouping by mod, or by tier without progression.
        var presenceByMod = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Counts the non-vanilla, non-company moons per mod key, across the whole list, before any
        // regrouping.
        for (int i = 0; i < list.Count; i++)
        {
            var m = list[i];
            // Company, vanilla and keyless moons are never regrouped by mod.
            if (m.IsCompany || m.IsVanilla || string.IsNullOrEmpty(m.ModKey)) continue;
            presenceByMod[m.ModKey] = presenceByMod.TryGetValue(m.ModKey, out int count) ? count + 1 : 1;
        }
        var groupingMode = StarMap.EffectiveGrouping;
        for (int i = 0; i < list.Count; i++)
        {
            var m = list[i];
            if (m.IsCompany || m.IsVanilla || string.IsNullOrEmpty(m.ModKey)) continue;
            // A mod with two or more moons gets a shared body named after its display name, which
            // ResolveBodies later creates.
            if (presenceByMod.TryGetValue(m.ModKey, out int count) && count >= 2)
            {
                // Fills the body only when neither lore nor config gave one.
                if (!m.HasCustomOrbit && string.IsNullOrEmpty(m.OrbitBody)) m.OrbitBody = m.ModDisplayName;
            }
            else if (!m.HasCustomGroup && (groupingMode == StarMapGrouping.Mod || (groupingMode == StarMapGrouping.Auto && !progression)))
            {
                // Cluster 850 sorts after every hashed mod cluster, since AssignModGroup keeps
                // those within 10 to 809.
                m.ClusterGroup = 850;
                // The same bucket is called "OTHER MODS" under Mod grouping and "OUTER RIM" under
                // Tier grouping without progression.
                m.ClusterLabel = groupingMode == StarMapGrouping.Mod ? "OTHER MODS" : "OUTER RIM";
                m.TierColor = DefaultTierColors[1];
            }
        }

        // Order on the owning data: the cluster, then the route price, then name.
        list.Sort((a, b) =>
        {
            // Sort keys are cluster first, then displayed price, then case-insensitive short name,
            // so the order is fully decided even when clusters and prices tie.
            int c = a.ClusterGroup.CompareTo(b.ClusterGroup);
            if (c != 0) return c;
            c = a.Price.CompareTo(b.Price);
            if (c != 0) return c;
            return string.Compare(a.ShortName, b.ShortName, StringComparison.OrdinalIgnoreCase);
        });
        return list;
    }

    /// <summary>
    /// The system bodies the current catalog asks for: the built in lore bodies, named mod bodies with a deterministic colour per name,
    /// and StarMap.cfg [Body.X] sections on top for their look and position.
    /// Empty when the system view is off.
    /// </summary>
    internal static Dictionary<string, StarMapBody> ResolveBodies(List<StarMapMoon> allMoons)
    {
        // Bodies are keyed case-insensitively by name, matching how moons name their OrbitBody.
        var bodies = new Dictionary<string, StarMapBody>(StringComparer.OrdinalIgnoreCase);
        // Only an explicit false turns the system view off; a null setting still builds bodies.
        if (StarMap.ShowOrbitalSystems != null && !StarMap.ShowOrbitalSystems.Value)
            return bodies;
        // Lore bodies go in first, so the moon pass below never regenerates them.
        foreach (var sys in LoreSystems)
        {
            // The bodiless system is skipped.
            if (string.IsNullOrEmpty(sys.Body)) continue;
            // Label and Group both take the system label.
            bodies[sys.Body] = new StarMapBody
            {
                Name = sys.Body,
                Label = sys.Label,
                Group = sys.Label,
                SizeScale = sys.BodySize,
                Style = sys.Style,
                Color = sys.A,
                ColorDark = sys.B,
                Accent = sys.Accent,
                HasRing = sys.Ring,
                RingColor = new Color(sys.Accent.r, sys.Accent.g, sys.Accent.b, 0.62f),
                RingTilt = sys.Tilt,
                OrbitColor = sys.Orbit,
                IsBuiltInLore = true
            };
        }

        // A null moon list still gives the lore and config bodies.
        if (allMoons != null)
        {
            for (int i = 0; i < allMoons.Count; i++)
            {
                var m = allMoons[i];
                // Skips the company moon, moons with no body, and names already present from lore
                // or from an earlier moon.
                if (m.IsCompany || string.IsNullOrWhiteSpace(m.OrbitBody) || bodies.ContainsKey(m.OrbitBody)) continue;
                // A body that has a config section is left for the config loop, so it starts from
                // plain defaults rather than generated colours.
                if (StarMapCustom.TryGetBody(m.OrbitBody, out _)) continue;
                // The same name always hashes to the same colours and tilt, so a mod body keeps
                // its look across builds.
                int h = Math.Abs(StarMapArt.StableHash(m.OrbitBody));
                // The hue comes from the low 16 bits of the hash, scaled to 0 to 1.
                float hue = (h & 0xFFFF) / 65535f;
                Color a = Color.HSVToRGB(hue, 0.56f, 0.8f);
                // The dark shade shifts the hue by +0.04; the accent below shifts it by 0.94, that
                // is -0.06, both wrapping within 0 to 1.
                Color dark = Color.HSVToRGB((hue + 0.04f) % 1f, 0.66f, 0.34f);
                Color acc = Color.HSVToRGB((hue + 0.94f) % 1f, 0.3f, 0.96f);
                // Group takes the cluster label of the first moon found for this body, and
                // OrbitColor that moon's tier colour.
                bodies[m.OrbitBody] = new StarMapBody
                {
                    Name = m.OrbitBody,
                    Label = "SYSTEM: " + m.OrbitBody.ToUpperInvariant(),
                    Group = m.ClusterLabel,
                    SizeScale = 2.3f,
                    Style = "gas",
                    Color = a,
                    ColorDark = dark,
                    Accent = acc,
                    HasRing = true,
                    RingColor = new Color(acc.r, acc.g, acc.b, 0.64f),
                    RingTilt = (((h >> 4) & 255) / 255f - 0.5f) * 0.55f,
                    OrbitColor = m.TierColor,
                    IsModSystemBody = true
                };
            }
        }

        // Config bodies are applied last, so they override lore and generated values, and can add
        // bodies no moon names.
        foreach (var kv in StarMapCustom.Bodies)
        {
            var spec = kv.Value;
            if (spec == null || string.IsNullOrWhiteSpace(spec.Name)) continue;
            // A hidden spec removes the body even while moons still name it as their orbit body.
            if (spec.Hidden) { bodies.Remove(spec.Name); continue; }
            if (!bodies.TryGetValue(spec.Name, out var b))
            {
                // A body known only from config starts with its upper-cased name as label.
                b = new StarMapBody { Name = spec.Name, Label = spec.Name.ToUpperInvariant() };
                bodies[spec.Name] = b;
            }
            if (!string.IsNullOrWhiteSpace(spec.Label)) b.Label = spec.Label.ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(spec.Subtitle)) b.Subtitle = spec.Subtitle;
            if (!string.IsNullOrWhiteSpace(spec.Group)) b.Group = spec.Group.ToUpperInvariant();
            if (spec.HasPosition)
            {
                b.HasCustomPosition = true;
                b.CustomX = spec.X;
                b.CustomY = spec.Y;
            }
            // Only config sets FakeSize; lore and generated bodies leave it unset.
            if (spec.HasSize) { b.SizeScale = spec.Size; b.FakeSize = spec.Size; }
            if (spec.HasSpeed) b.Speed = spec.Speed;
            if (spec.HasLane) { b.HasLane = true; b.Lane = spec.Lane; }
            if (spec.HasPhase) { b.HasPhase = true; b.Phase = spec.Phase; }
            if (spec.HasOrbitDistance) b.OrbitDistance = spec.OrbitDistance;
            if (spec.HasHideOrbit) b.HideOrbit = spec.HideOrbit;
            if (!string.IsNullOrWhiteSpace(spec.Orbit)) b.OrbitName = spec.Orbit;
            if (!string.IsNullOrWhiteSpace(spec.Style)) b.Style = spec.Style;
            if (spec.HasColor)
            {
                b.Color = spec.Color;
                // Unless overridden, the dark shade is 45% of each channel and the accent lies 45%
                // of the way to white. Explicit ColorDark and Accent below still win.
                if (!spec.HasColorDark) b.ColorDark = new Color(spec.Color.r * 0.45f, spec.Color.g * 0.45f, spec.Color.b * 0.45f, 1f);
                if (!spec.HasAccent) b.Accent = Color.Lerp(spec.Color, Color.white, 0.45f);
            }
            if (spec.HasColorDark) b.ColorDark = spec.ColorDark;
            if (spec.HasAccent) b.Accent = spec.Accent;
            if (spec.HasRing)
            {
                b.HasRing = spec.Ring;
                // A ring switched on without a ring colour gets the accent at alpha 0.62, but only
                // when the current ring colour is almost transparent, alpha at most 0.05.
                if (spec.Ring && !spec.HasRingColor && b.RingColor.a <= 0.05f)
                    b.RingColor = new Color(b.Accent.r, b.Accent.g, b.Accent.b, 0.62f);
            }
            // Config ring colours always get alpha 0.66, whatever alpha the spec holds.
            if (spec.HasRingColor) b.RingColor = new Color(spec.RingColor.r, spec.RingColor.g, spec.RingColor.b, 0.66f);
            if (spec.HasRingTilt) b.RingTilt = spec.RingTilt;
            // Without an explicit orbit colour, a config body colour gives an orbit 25% of the way
            // to white.
            if (spec.HasOrbitColor) b.OrbitColor = spec.OrbitColor;
            else if (spec.HasColor) b.OrbitColor = Color.Lerp(spec.Color, Color.white, 0.25f);
            if (!string.IsNullOrEmpty(spec.IconPath)) b.IconPath = spec.IconPath;
            if (spec.DirectSprite != null) b.DirectSprite = spec.DirectSprite;
        }
        return bodies;
    }

    /// <summary>
    /// Returns the node cached on the entry when there is one. Otherwise it re-indexes the Terminal
    /// and prefers the ask node over the confirm node; null when neither exists.
    /// </summary>
    internal static TerminalNode FindRouteAskNode(Terminal terminal, StarMapMoon moon)
    {
        if (moon == null) return null;
        if (moon.RouteAskNode != null) return moon.RouteAskNode;
        if (terminal == null) return null;

        var ask = new Dictionary<int, TerminalNode>();
        var confirm = new Dictionary<int, TerminalNode>();
        IndexRouteNodes(terminal, ask, confirm);
        if (ask.TryGetValue(moon.LevelId, out TerminalNode a) && a != null) return a;
        if (confirm.TryGetValue(moon.LevelId, out TerminalNode c) && c != null) return c;
        return null;
    }

    /// <summary>Minimal entry for a level the catalog did not surface.</summary>
    internal static StarMapMoon BuildSingleMoon(Terminal terminal, SelectableLevel level)
    {
        // Returns the catalog's own entry when the level survives BuildCatalog's filters; the
        // minimal entry below is only for levels it drops.
        if (level == null) return null;
        foreach (var m in BuildCatalog(terminal))
            if (m.LevelId == level.levelID) return m;

        LllMoonFlags lll = StarMapLllBridge.ReadLll(level);
        string shortName = ResolveShortName(level, lll);
        // Only the asset name is checked here, not the Gordion fallback BuildCatalog uses.
        bool isCompany = level.name == CompanyLevelName;
        int price = 0;
        // LLL's price wins, then the confirm cost, then the ask cost; 0 when none is found.
        if (lll.Found && lll.RoutePrice >= 0) price = lll.RoutePrice;
        else
        {
            var ask = new Dictionary<int, TerminalNode>();
            var confirm = new Dictionary<int, TerminalNode>();
            IndexRouteNodes(terminal, ask, confirm);
            // TryRegister never stores a null node, so a found entry can be read directly.
            if (confirm.TryGetValue(level.levelID, out TerminalNode c) && c.itemCost >= 0) price = c.itemCost;
            else if (ask.TryGetValue(level.levelID, out TerminalNode a) && a.itemCost >= 0) price = a.itemCost;
        }
        // Same price thresholds as the catalog: 0 or less gives tier 0, 550 gives tier 2, and 1300
        // gives tier 4.
        int tier = isCompany ? -1 : (price <= 0 ? 0 : price < 550 ? 1 : price < 850 ? 2 : price < 1300 ? 3 : 4);
        StartOfRound sor = StartOfRound.Instance;
        var entry = new StarMapMoon
        {
            Level = level,
            LevelId = level.levelID,
            FullName = string.IsNullOrWhiteSpace(level.PlanetName) ? shortName : level.PlanetName.Trim(),
            ShortName = shortName,
            RiskGrade = string.IsNullOrWhiteSpace(level.riskLevel) ? "?" : level.riskLevel.Trim(),
            Price = price,
            IsCompany = isCompany,
            IsCurrent = sor != null && sor.currentLevel != null && sor.currentLevel.levelID == level.levelID,
            IsLocked = lll.Found && lll.IsLocked,
            Tier = tier,
            TierLabel = isCompany ? "COMPANY" : (tier == 0 ? "FREE" : string.Format("SECRET · T{0}", tier)),
            TierColor = isCompany ? CompanyColor : GetTierColor(tier),
            ClusterGroup = tier,
            ClusterLabel = isCompany ? "COMPANY" : "UNCHARTED SECTOR",
        };
        // Unlike the catalog, only the company moon gets a selling note here.
        if (isCompany && sor != null) entry.SellingNote = string.Format("BUYS SCRAP AT {0}%", Mathf.RoundToInt(sor.companyBuyingRate * 100f));
        PopulateWeather(entry);
        PopulateTelemetry(entry, lll);
        return entry;
    }

    /// <summary>
    /// Scans every keyword's special result, plus each noun result of the "route" verb. TryRegister
    /// never overwrites an entry, so the first node registered for a level wins.
    /// </summary>
    private static void IndexRouteNodes(Terminal terminal, Dictionary<int, TerminalNode> askMap, Dictionary<int, TerminalNode> confirmMap)
    {
        // A null terminal, node set or keyword list leaves both maps empty.
        if (terminal?.terminalNodes?.allKeywords == null) return;
        foreach (var kw in terminal.terminalNodes.allKeywords)
        {
            if (kw == null) continue;
            if (kw.specialKeywordResult != null) TryRegister(kw.specialKeywordResult, askMap, confirmMap);
            // The verb is matched case-insensitively.
            if (kw.compatibleNouns != null && string.Equals(kw.word, "route", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var noun in kw.compatibleNouns)
                    if (noun?.result != null) TryRegister(noun.result, askMap, confirmMap);
            }
        }
    }

    /// <summary>
    /// A node with a buyRerouteToMoon of 0 or more reroutes directly, so it is stored as that
    /// level's confirm node. A node with -2 and options is stored as the ask node for the level its
    /// first rerouting option leads to, with that option's result as the confirm node.
    /// </summary>
    private static void TryRegister(TerminalNode node, Dictionary<int, TerminalNode> askMap, Dictionary<int, TerminalNode> confirmMap)
    {
        if (node == null) return;
        if (node.buyRerouteToMoon >= 0)
        {
            if (!confirmMap.ContainsKey(node.buyRerouteToMoon)) confirmMap[node.buyRerouteToMoon] = node;
        }
        else if (node.buyRerouteToMoon == -2 && node.terminalOptions != null)
        {
            foreach (var opt in node.terminalOptions)
            {
                // Options without a result, or whose result does not reroute, are passed over.
                if (opt?.result == null || opt.result.buyRerouteToMoon < 0) continue;
                int levelId = opt.result.buyRerouteToMoon;
                if (!askMap.ContainsKey(levelId)) askMap[levelId] = node;
                if (!confirmMap.ContainsKey(levelId)) confirmMap[levelId] = opt.result;
                // Only the first rerouting option is used; any later option of the same node is
                // never registered.
                break;
            }
        }
    }

    /// <summary>
    /// Same short name resolution, exposed to callers outside this class.
    /// </summary>
    internal static string ResolveShortNamePublic(SelectableLevel level, LllMoonFlags lll) => ResolveShortName(level, lll);

    /// <summary>
    /// Name sources in order: the tier plugin's NameOf, then LLL's numberless name, then PlanetName
    /// with its leading number stripped. Each result is trimmed.
    /// </summary>
    private static string ResolveShortName(SelectableLevel level, LllMoonFlags lll)
    {
        if (_hasBaconCards && _bcNameOf != null)
        {
            try
            {
                string n = _bcNameOf.Invoke(null, new object[] { level }) as string;
                if (!string.IsNullOrWhiteSpace(n)) return n.Trim();
            }
            catch { }
        }
        if (lll.Found && !string.IsNullOrWhiteSpace(lll.NumberlessName)) return lll.NumberlessName.Trim();
        string raw = level.PlanetName ?? "";
        // A null PlanetName becomes empty, so the result can be blank, which BuildCatalog treats
        // as a level to drop.
        return StripLeadingNum.Replace(raw, "").Trim();
    }

    /// <summary>
    /// Tier 0 always takes DefaultTierColors[0], even when the plugin has its own colours. Other
    /// tiers use the plugin's array when present, clamped: tier 7 with five colours uses index 4,
    /// and tier -1 uses index 0.
    /// </summary>
    private static Color GetTierColor(int tier)
    {
        if (_hasBaconCards && _bcTierColors != null)
        {
            try
            {
                var arr = _bcTierColors.GetValue(null) as Color[];
                if (arr != null && arr.Length > 0)
                {
                    int i = Mathf.Clamp(tier, 0, arr.Length - 1);
                    return i == 0 ? DefaultTierColors[0] : arr[i];
                }
            }
            catch { }
        }
        // The built-in fallback also clamps, so any tier maps to one of the five defaults.
        return DefaultTierColors[Mathf.Clamp(tier, 0, DefaultTierColors.Length - 1)];
    }

    /// <summary>
    /// The weather a moon will run with, straight off the host's copy of the level: Weather Registry when it is installed, otherwise the vanilla
    /// weather enum. The colour follows the weather's own look when it has one, else the vanilla tint for non-clear types.
    /// </summary>
    private static void PopulateWeather(StarMapMoon entry)
    {
        // The raw vanilla enum is stored on every path, including the registry path.
        entry.VanillaWeather = entry.Level.currentWeather;
        // Both scrap multipliers start at 1 and change only on the registry path.
        entry.ScrapValueMult = 1f;
        entry.ScrapAmountMult = 1f;
        entry.WeatherHidden = false;

        // The company moon is always shown as Clear, whatever its level holds.
        if (entry.IsCompany)
        {
            entry.WeatherName = "Clear";
            entry.WeatherColor = new Color(0.75f, 0.9f, 0.8f);
            entry.IsClearWeather = true;
            return;
        }

        if (_hasWeatherReg)
        {
            // When the registry returns nothing for the level, the moon's weather is shown as
            // unknown.
            if (RegistryWeather.TryGet(entry.Level, out string name, out string prov, out float vMult, out float amtMult))
            {
                entry.WeatherName = string.IsNullOrWhiteSpace(name) ? "Clear" : name.Trim();
                entry.IsClearWeather = string.Equals(entry.WeatherName, "None", StringComparison.OrdinalIgnoreCase) ||
                                       string.Equals(entry.WeatherName, "Clear", StringComparison.OrdinalIgnoreCase);
                // "None" is normalised to "Clear", so both read alike in the UI.
                if (entry.IsClearWeather) entry.WeatherName = "Clear";
                // A non-positive multiplier from the registry is ignored and the 1 stays.
                if (vMult > 0f) entry.ScrapValueMult = vMult;
                if (amtMult > 0f) entry.ScrapAmountMult = amtMult;
                // Colour sources in order: the weather's own look as an HTML colour string, then
                // the registry's colour, then the vanilla tint for the enum.
                if (ColorUtility.TryParseHtmlString(WeatherLook.ColorOf(entry.Level, entry.WeatherName), out Color look))
                    entry.WeatherColor = look;
                else if (RegistryWeather.TryGetColor(entry.Level, out Color wc))
                    entry.WeatherColor = wc;
                else
                    entry.WeatherColor = VanillaWeatherColor(entry.VanillaWeather);
            }
            else
            {
                // A weather the registry cannot attribute is hidden, so the UI shows a mystery, not a false Clear.
                entry.WeatherHidden = true;
                // IsClearWeather is true so no danger note is produced for a weather that is not
                // known.
                entry.WeatherName = "???";
                entry.IsClearWeather = true;
                entry.WeatherColor = new Color(0.58f, 0.62f, 0.66f);
            }
        }
        else
        {
            // Without the registry, only None counts as clear; other weathers show their enum
            // name.
            entry.IsClearWeather = entry.VanillaWeather == LevelWeatherType.None;
            entry.WeatherName = entry.IsClearWeather ? "Clear" : entry.VanillaWeather.ToString();
            entry.WeatherColor = VanillaWeatherColor(entry.VanillaWeather);
        }
    }

    /// <summary>
    /// Matches on the trimmed, upper-cased risk string by prefix. "C+" gives group 0, "A+" gives 2,
    /// "S" and "S+" give 3, and "S++", an empty string or anything unknown gives 4.
    /// </summary>
    private static void AssignRiskGroup(string riskRaw, out int group, out string label, out Color color)
    {
        string r = (riskRaw ?? "").Trim().ToUpperInvariant();
        // SAFE is tested before the S grades, so "SAFE" never lands in the S bucket.
        if (r.StartsWith("SAFE") || r.StartsWith("D") || r.StartsWith("C"))
        {
            group = 0; label = "RISK D / C"; color = DefaultTierColors[0];
        }
        else if (r.StartsWith("B"))
        {
            group = 1; label = "RISK B"; color = DefaultTierColors[1];
        }
        else if (r.StartsWith("A"))
        {
            group = 2; label = "RISK A"; color = DefaultTierColors[2];
        }
        else if (r == "S" || r == "S+")
        {
            group = 3; label = "RISK S / S+"; color = DefaultTierColors[3];
        }
        else
        {
            group = 4; label = "RISK S++ / ???"; color = DefaultTierColors[4];
        }
    }

    private static void ExtractModInfo(LllMoonFlags lll, string shortName, bool isVanilla, out string modKey, out string displayName)
    {
        // Vanilla moons and moons LLL does not know share the key "vanilla".
        if (isVanilla || !lll.Found)
        {
            modKey = "vanilla";
            displayName = "VANILLA";
            return;
        }

        string fromUnique = "";
        if (!string.IsNullOrWhiteSpace(lll.UniqueId))
        {
            // Only the text before the first colon of UniqueId is used, and only when that text is
            // not empty.
            int colon = lll.UniqueId.IndexOf(':');
            if (colon > 0) fromUnique = lll.UniqueId.Substring(0, colon).Trim();
        }

        string modName = !string.IsNullOrWhiteSpace(lll.ModName) ? lll.ModName.Trim() : "";
        string authorName = !string.IsNullOrWhiteSpace(lll.AuthorName) ? lll.AuthorName.Trim() : "";

        // LLL "guesses" with placeholder modName / Vanilla for zero-catalog or unnamed packs, Unique is the only honest lane then
        bool nameIsPlaceholder = string.IsNullOrEmpty(modName) ||
            modName.IndexOf("Lethal Company", StringComparison.OrdinalIgnoreCase) >= 0 ||
            modName.Equals("Vanilla", StringComparison.OrdinalIgnoreCase) ||
            modName.Equals("Unknown", StringComparison.OrdinalIgnoreCase);

        // Key sources in order: the UniqueId prefix, then a real mod name, then the author. All
        // three blank gives no key.
        string extractedKey = !string.IsNullOrEmpty(fromUnique) ? fromUnique :
            (!nameIsPlaceholder ? modName : authorName);

        if (string.IsNullOrWhiteSpace(extractedKey))
        {
            modKey = "";
            displayName = "OUTER RIM";
            return;
        }

        // The key is lower-cased with spaces, underscores and hyphens removed, so "Star_Pack" and
        // "star-pack" both become "starpack".
        modKey = extractedKey.ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");
        // The shown name prefers a real mod name, then the author, then the UniqueId prefix. It
        // can therefore come from a different source than the key.
        string pretty = FormatSystemName(!nameIsPlaceholder ? modName : (!string.IsNullOrEmpty(authorName) ? authorName : fromUnique));
        // If formatting leaves nothing, the upper-cased raw key is shown.
        displayName = string.IsNullOrEmpty(pretty) ? extractedKey.ToUpperInvariant() : pretty;
    }

    /// <summary>
    /// Example: "StarPackMod" ends in "mod", has no space and is longer than 5, so it becomes
    /// "StarPack", then "Star Pack", then "STAR PACK".
    /// </summary>
    private static string FormatSystemName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        string s = raw.Replace("_", " ").Replace("-", " ").Trim();
        // Strip "smod" and "mod" suffixes, camelCase to spaced, ALL CAPS, truncate to 18 chars for non-overlapping header boxes.
        if (s.EndsWith("smod", StringComparison.OrdinalIgnoreCase) && s.Length > 6)
            s = s.Substring(0, s.Length - 4);
        else if (s.EndsWith("mod", StringComparison.OrdinalIgnoreCase) && s.Length > 5 && !s.Contains(" "))
            s = s.Substring(0, s.Length - 3);
        // Splits only where a lowercase letter is followed by an uppercase one, so a run of
        // capitals stays together.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"([a-z])([A-Z])", "$1 $2"); // camelCase split
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        s = s.Trim();
        // Cut to at most 18 characters, then trimmed again so a cut at a space leaves no trailing
        // blank.
        if (s.Length > 18) s = s.Substring(0, 18).Trim();
        return s.ToUpperInvariant();
    }

    /// <summary>
    /// Vanilla, or an empty or "vanilla" key, goes to group 0. Any other key hashes to groups 10 to
    /// 809 and to one of DefaultTierColors 1 to 4, so the same mod always gets the same slot and
    /// colour.
    /// </summary>
    private static void AssignModGroup(string modKey, string modDisplayName, bool isVanilla, out int group, out string label, out Color color)
    {
        if (isVanilla || string.IsNullOrEmpty(modKey) || modKey == "vanilla")
        {
            group = 0; label = "VANILLA"; color = DefaultTierColors[0];
            return;
        }

        int h = Math.Abs(StarMapArt.StableHash(modKey));
        group = 10 + (h % 800);
        // The shown name is used as the label; the upper-cased key is used only when the name is
        // empty.
        label = string.IsNullOrEmpty(modDisplayName) ? modKey.ToUpperInvariant() : modDisplayName;
        color = DefaultTierColors[1 + (h % (DefaultTierColors.Length - 1))];
    }

    private static bool SafeGetShowHidden()
    {
        // Any exception from the reflected read counts as false.
        try { return _getShowHiddenMoons != null && _getShowHiddenMoons(); }
        catch { return false; }
    }

    /// <summary>
    /// None and any type not listed get the default tint.
    /// </summary>
    private static UnityEngine.Color VanillaWeatherColor(LevelWeatherType w)
    {
        switch (w)
        {
            case LevelWeatherType.Rainy: return new UnityEngine.Color(0.45f, 0.78f, 1f);
            case LevelWeatherType.Stormy: return new UnityEngine.Color(1f, 0.88f, 0.28f);
            case LevelWeatherType.Foggy: return new UnityEngine.Color(0.76f, 0.80f, 0.88f);
            case LevelWeatherType.Flooded: return new UnityEngine.Color(0.28f, 0.62f, 1f);
            case LevelWeatherType.Eclipsed: return new UnityEngine.Color(1f, 0.30f, 0.28f);
            case LevelWeatherType.DustClouds: return new UnityEngine.Color(0.92f, 0.72f, 0.44f);
            default: return new UnityEngine.Color(0.55f, 0.95f, 0.65f);
        }
    }

    // Scrap factors from BaconGameRules' GameSetup when that plugin is loaded; without it every factor is 1.
    private static float GameRulesFactor(string property)
    {
        // The property info is cached per property name, including a null result, so the plugin
        // lookup runs once per name.
        if (!GameRulesProps.TryGetValue(property, out PropertyInfo info))
        {
            // BaconGameRules.GameSetup, only there while BaconGameRules is loaded
            info = Chainloader.PluginInfos.TryGetValue("bacongamerules", out var gr) && gr?.Instance != null
                ? ((BaseUnityPlugin)gr.Instance).GetType().Assembly.GetType("BaconGameRules.GameSetup", false)?.GetProperty(property, BindingFlags.Public | BindingFlags.Static)
                : null;
            GameRulesProps[property] = info;
        }
        // A missing plugin or property, a non-float value, or a value of 0 or less all give a
        // factor of 1.
        object v = info?.GetValue(null);
        if (!(v is float f) || f <= 0f)
            return 1f;
        return f;
    }

    private static readonly Dictionary<string, PropertyInfo> GameRulesProps = new();

    /// <summary>The level's top three enemies, inside and outside, highest spawn rarity first; null when it has none.</summary>
    internal static string Threats(SelectableLevel lvl)
    {
        // The enemy name is case-insensitive and keeps the highest rarity seen across the
        // inside and outside tables.
        var threats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        void Collect(List<SpawnableEnemyWithRarity> src)
        {
            if (src == null) return;
            foreach (var sr in src)
            {
                if (sr?.enemyType == null || sr.rarity <= 0) continue;
                string n = sr.enemyType.enemyName;
                if (string.IsNullOrWhiteSpace(n)) continue;
                // An enemy listed in both tables is counted once, at its larger rarity.
                threats[n] = threats.TryGetValue(n, out int seen) ? Math.Max(seen, sr.rarity) : sr.rarity;
            }
        }
        Collect(lvl.Enemies);
        Collect(lvl.OutsideEnemies);
        if (threats.Count == 0)
            return null;
        var ordered = new List<KeyValuePair<string, int>>(threats);
        // Sorted by rarity, highest first. List.Sort is not stable, so ties may come out
        // in any order.
        ordered.Sort((a, b) => b.Value.CompareTo(a.Value));
        var names = new List<string>();
        // At most three names are kept.
        for (int i = 0; i < Math.Min(3, ordered.Count); i++) names.Add(ordered[i].Key);
        return string.Join(", ", names);
    }

    /// <summary>Panel-only facts for a moon: expected loot, day length, interiors, top threats, description and weather danger.</summary>
    private static void PopulateTelemetry(StarMapMoon entry, LllMoonFlags lll)
    {
        // Returns early with no entry or no level; all telemetry fields then stay unset.
        if (entry?.Level == null) return;
        SelectableLevel lvl = entry.Level;

        // Loot: the level's own spawn budget across its own scrap table as an expected value, scaled by the weather and game rules multipliers.
        if (!entry.IsCompany && lvl.spawnableScrap != null && lvl.maxScrap > 0)
        {
            // Builds a rarity-weighted average of each item's midpoint value. For example, rarity
            // 1 at midpoint 40 and rarity 3 at midpoint 60 give 220 / 4 = 55.
            float rarityTotal = 0f, weightedSum = 0f;
            foreach (var e in lvl.spawnableScrap)
            {
                // Entries without an item, or with zero or negative rarity, are left out of both
                // sums.
                if (e?.spawnableItem == null || e.rarity <= 0) continue;
                rarityTotal += e.rarity;
                weightedSum += e.rarity * (e.spawnableItem.minValue + e.spawnableItem.maxValue) * 0.5f;
            }
            if (rarityTotal > 0f)
            {
                float valueMult = entry.ScrapValueMult * GameRulesFactor("ScrapValue");
                float amountMult = entry.ScrapAmountMult * GameRulesFactor("ScrapAmount");
                float avgItems = (lvl.minScrap + lvl.maxScrap) * 0.5f * amountMult;
                // Worked example: min 10 and max 20 scrap with multipliers of 1 give 15 items; 15
                // × 50 average × 0.4 = 300, then 300 / 10 rounds to 30, and × 10 gives 300, shown
                // as "~$300 (15 items)". The rounding goes to the nearest 10.
                int center = Mathf.RoundToInt(avgItems * (weightedSum / rarityTotal) * 0.4f * valueMult / 10f) * 10;
                entry.LootSummary = string.Format("~${0:N0} ({1} items)", center, Mathf.RoundToInt(avgItems));
            }
        }

        // Day clock: the day length in minutes from the clock's total time and the level's speed.
        var tod = TimeOfDay.Instance;
        // Levels without a clock get "No clock". A missing TimeOfDay or a non-positive speed
        // leaves DayLength unset.
        if (!lvl.planetHasTime) entry.DayLength = "No clock";
        else if (tod != null && lvl.DaySpeedMultiplier > 0f && tod.globalTimeSpeedMultiplier > 0f)
        {
            // Example: totalTime 1000, offset 0 and both speeds 1 give (1000 - 100) / 60 = 15,
            // shown as "15 min".
            float minutes = (tod.totalTime - 100f - lvl.OffsetFromGlobalTime) / lvl.DaySpeedMultiplier / tod.globalTimeSpeedMultiplier / 60f;
            // Invariant culture keeps a dot as the decimal separator; "0.#" shows at most one
            // decimal.
            entry.DayLength = minutes.ToString("0.#", CultureInfo.InvariantCulture) + " min";
        }

        // Facility, LLL's interiors summary
        if (!entry.IsCompany && lll.Found && !string.IsNullOrEmpty(lll.InteriorsSummary))
            entry.InteriorsSummary = lll.InteriorsSummary;

        // Threats: the level's own enemy tables, inside and outside, highest spawn rarity first
        if (!entry.IsCompany)
            entry.ThreatsSummary = Threats(lvl);

        // Description: the first two non-empty lines of the level description, skipping the POPULATION line.
        if (!string.IsNullOrWhiteSpace(lvl.LevelDescription))
        {
            // Carriage returns are dropped first, so Windows line endings split the same way as
            // plain newlines.
            var paras = lvl.LevelDescription.Replace("\r", "").Trim().Split('\n');
            var kept = new List<string>();
            foreach (var para in paras)
            {
                string t = para.Trim();
                // Empty lines and lines starting with "POPULATION:" in any case are skipped.
                if (string.IsNullOrEmpty(t) || t.StartsWith("POPULATION:", StringComparison.OrdinalIgnoreCase)) continue;
                kept.Add(t);
                // Stops after two kept lines.
                if (kept.Count >= 2) break;
            }
            if (kept.Count > 0) entry.Description = string.Join("\n", kept);
        }

        // Reads the weather fields, so it relies on PopulateWeather having already run on this
        // entry.
        entry.WeatherDanger = WeatherDangerNote(entry);
    }

    private static string WeatherDangerNote(StarMapMoon entry)
    {
        // Clear, unknown and company weather get no note.
        if (entry == null || entry.IsClearWeather || entry.WeatherHidden || entry.IsCompany) return null;
        // Matching is by lowercase substring in a fixed order, and the first match wins, so
        // earlier patterns take precedence over later ones.
        string w = (entry.WeatherName ?? "").ToLowerInvariant();
        if (w.Contains("eclip")) return "Many more enemies spawn from the start.";
        if (w.Contains("storm")) return "Lightning strikes metal items outside.";
        if (w.Contains("flood")) return "Water rises during the day, can drown.";
        if (w.Contains("fog")) return "Thick fog, very low visibility outside.";
        if (w.Contains("rain")) return "Mud slows you down, watch for quicksand.";
        if (w.Contains("dust")) return "Dust storm, low visibility outside.";
        if (w.Contains("mine")) return "Beeping mines outside. Blasts can kill.";
        if (w.Contains("quake")) return "Roof collapses inside crush players.";
        if (w.Contains("hurri")) return "Falling trees deal 50 and knock back.";
        if (w.Contains("forsak")) return "Blood rain. Wail inside, Emma at 2PM.";
        if (w.Contains("hallow")) return "Scrap heads bite for 99, new enemies.";
        if (w.Contains("blizz") || w.Contains("snow")) return "Heavy snowfall reduces outdoor visibility.";
        if (w.Contains("heat") || w.Contains("solar")) return "Extreme surface heat hazard.";
        if (w.Contains("meteor")) return "Falling meteors strike outdoors.";
        // Any other non-clear weather gets this generic note.
        return "Active weather hazard on surface.";
    }
}
