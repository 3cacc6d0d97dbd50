/*
 * Holds the star map's BepInEx settings and turns them into the preset, grouping and connection
 * choices the rest of the map reads. Apply binds every entry and remembers the last mode that is
 * not Off. It then hooks change events to StarMapUi.OnSettingsChanged, loads custom data, starts
 * catalog integrations, applies the StarMapHooks patches, adds a settings row and creates a host
 * object carrying StarMapUi. The derived properties treat an unbound (null) entry as its default,
 * so they can be read before Apply runs. SetOn, SetOff and SetPreset change the mode by writing
 * config values, which fire the same change handlers.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZenlaVex;

/// <summary>Settings, presets and the apply step of the star map.</summary>
internal static class StarMap {
    // ── Settings ──
    internal static ConfigEntry<StarMapMode> Mode;
    /// <summary>
    /// Auto defers to the active preset through EffectiveGrouping; any other value overrides the
    /// preset.
    /// </summary>
    internal static ConfigEntry<StarMapGrouping> Grouping;
    /// <summary>
    /// Auto defers to the active preset through EffectiveConnections; any other value overrides the
    /// preset.
    /// </summary>
    internal static ConfigEntry<StarMapConnections> Connections;
    internal static ConfigEntry<bool> ShowLockedMoons;
    internal static ConfigEntry<bool> HideLockedNames;
    internal static ConfigEntry<bool> ShowAllMoons;
    internal static ConfigEntry<StarMapGordion> Gordion;
    internal static ConfigEntry<bool> ShowWeatherIcons;
    internal static ConfigEntry<bool> ShowCostOnLabels;
    internal static ConfigEntry<bool> CrtEffects;
    internal static ConfigEntry<bool> PlanetAnimations;
    internal static ConfigEntry<bool> HideHudOnStarMap;
    internal static ConfigEntry<bool> ShowSideList;
    internal static ConfigEntry<bool> ShowOrbitalSystems;
    internal static ConfigEntry<bool> HideLabelsOnAllView;
    internal static ConfigEntry<float> MapScale;
    internal static ConfigEntry<float> OrbitSpeed;
    internal static ConfigEntry<StarMapExtraPlanets> ExtraPlanets;
    internal static ConfigEntry<bool> TargetSquare;
    internal static ConfigEntry<bool> ShowOrbitRings;
    internal static ConfigEntry<bool> ShowSectorFrames;

    // Locked names are masked while hiding is on and the map doesn't show every moon.
    internal static bool MaskLockedNames =>
        (HideLockedNames == null || HideLockedNames.Value)
        && (ShowAllMoons == null || !ShowAllMoons.Value);

    /// <summary>Any mode but Off switches the UI to the star map.</summary>
    internal static bool AutoOpen => Mode != null && Mode.Value != StarMapMode.Off;

    // The mode the player last chose, remembered so an in-game "Modes" toggle can switch
    // between Off and that mode without losing it.
    private static StarMapMode _lastPreset = StarMapMode.Classic;

    /// <summary>The preset in force: the Mode setting, or the last chosen one while it's Off.</summary>
    internal static StarMapMode ActivePreset {
        get {
            // While Mode is Off or not yet bound, the map still needs a preset for its layout, so
            // the remembered one is used; the assignments in this class never store Off in
            // _lastPreset, so this returns a real mode.
            if (Mode == null || Mode.Value == StarMapMode.Off) return _lastPreset;
            return Mode.Value;
        }
    }

    /// <summary>Grouping in force: an explicit override wins, otherwise follow the preset.</summary>
    internal static StarMapGrouping EffectiveGrouping {
        get {
            // Example: Grouping set to Price gives Price whatever the preset; Grouping Auto with
            // preset ByRisk gives Risk.
            if (Grouping != null && Grouping.Value != StarMapGrouping.Auto) return Grouping.Value;
            switch (ActivePreset) {
                case StarMapMode.ByRisk: return StarMapGrouping.Risk;
                case StarMapMode.ByMod: return StarMapGrouping.Mod;
                // Classic has no fixed grouping, so Auto comes back out and callers must still
                // handle Auto themselves.
                default: return StarMapGrouping.Auto;
            }
        }
    }

    /// <summary>Connections in force: an explicit override wins, otherwise follow the preset.</summary>
    internal static StarMapConnections EffectiveConnections {
        get {
            // Example: Connections Auto with preset ByMod gives HubOnly, while Connections None
            // gives None under every preset.
            if (Connections != null && Connections.Value != StarMapConnections.Auto) return Connections.Value;
            switch (ActivePreset) {
                case StarMapMode.ByRisk: return StarMapConnections.Chain;
                case StarMapMode.ByMod: return StarMapConnections.HubOnly;
                // Classic also falls through to Auto here, leaving the consumer of this property
                // to decide what Auto draws.
                default: return StarMapConnections.Auto;
            }
        }
    }

    /// <summary>
    /// Binds every entry first, then attaches handlers, then sets up custom data, integrations,
    /// patches and the UI host. It is meant to run once: a second call would subscribe every
    /// handler again and create another host object.
    /// </summary>
    internal static void Apply(Harmony h, ConfigFile config) {
        // Mode is bound first; its saved value seeds _lastPreset further down.
        Mode = config.Bind(
            "StarMap",
            "Mode",
            StarMapMode.Classic,
            "Visual CRT Star Map preset in Settings: Off (text list), Classic (sector constellations "
            + "by tier/progression), ByRisk (grouped by danger grade with chain routes), or ByMod "
            + "(grouped by mod pack with hub routes). Switch live with 'starmap classic / risk / mod / off'.");

        // Defaults to Auto so a fresh config follows whatever preset Mode picks.
        Grouping = config.Bind(
            "StarMap",
            "Grouping",
            StarMapGrouping.Auto,
            "Optional grouping override: Auto (follows the Star map preset above), Price, Risk, Mod, or Custom (starmap_custom.json).");

        // Defaults to Auto for the same reason; EffectiveConnections maps Auto through the preset.
        Connections = config.Bind(
            "StarMap",
            "Connections",
            StarMapConnections.Auto,
            "Lines between solar systems: Auto (follows the Star map preset: ByRisk chains them, "
            + "ByMod links each to Gordion, Classic none), HubOnly (each system to Gordion), Chain (system to system by sector order), CustomOnly (only starmap_custom.json moon links), or None.");

        ShowLockedMoons = config.Bind(
            "StarMap",
            "ShowLockedMoons",
            true,
            "Show locked moons (from BaconCards or LethalLevelLoader) on the Star Map.");
        // While ShowAllMoons is off, this alone decides MaskLockedNames; an unbound entry counts
        // as on.
        HideLockedNames = config.Bind(
            "StarMap",
            "HideLockedNames",
            true,
            "Mask locked moon names as '??. ?????' until unlocked.");
        // Feeds MaskLockedNames: when on, locked names are never masked, whatever HideLockedNames
        // says.
        ShowAllMoons = config.Bind(
            "StarMap",
            "ShowAllMoons",
            false,
            "Show every moon on the Star Map with its real name, including moons hidden or locked until "
            + "you unlock them (Wesley's Moons campaign, BaconCards tiers, LethalMoonUnlocks). "
            + "Only the map changes: routing to a locked moon still needs it unlocked.");
        Gordion = config.Bind(
            "StarMap",
            "Gordion",
            StarMapGordion.Orbit,
            "Where 71 Gordion (the Company) sits on the Star Map: "
            + "Orbit (goes round the first sector's star like the other moons), "
            + "Box (its own space among the systems), or Hidden (left off the map; it stays in the "
            + "selling moons card and routing to it works as always). In ByMod the other systems "
            + "circle round Gordion's (or round Gordion itself with Box), with a line from Gordion to each.");
        ShowWeatherIcons = config.Bind(
            "StarMap",
            "ShowWeatherIcons",
            true,
            "Show floating live weather icons beside each moon on the Star Map.");
        ShowCostOnLabels = config.Bind(
            "StarMap",
            "ShowCostOnLabels",
            true,
            "Show trip price and risk grade beneath each moon label on the Star Map.");
        CrtEffects = config.Bind(
            "StarMap",
            "CrtEffects",
            true,
            "Show subtle CRT scanlines and starfield ambiance on the Star Map.");
        PlanetAnimations = config.Bind(
            "StarMap",
            "PlanetAnimations",
            true,
            "Moons slowly circle their planets, the ship marker circles your moon, weather icons breathe, "
            + "and the briefing planet floats.");
        HideHudOnStarMap = config.Bind(
            "StarMap",
            "HideHudOnStarMap",
            true,
            "Hide player HUD elements (HP, stamina, weight, hotbar, clock, control tips) while "
            + "viewing the Star Map or Moon Briefing on the terminal so the screen is completely clean. "
            + "Chat stays visible.");
        ShowSideList = config.Bind(
            "StarMap",
            "ShowSideList",
            true,
            "Show the moon directory with prices along the left edge of the Star Map.");
        ShowOrbitalSystems = config.Bind(
            "StarMap",
            "ShowOrbitalSystems",
            true,
            "Draw each sector as a solar system: a star, gas giants (vanilla lore Big Grin and No Service, "
            + "generated ones, mod-pack and custom bodies) with their moons, decorative planets and asteroid "
            + "belts. Off: moons orbit an empty centre.");
        HideLabelsOnAllView = config.Bind(
            "StarMap",
            "HideLabelsOnAllView",
            true,
            "Hide moon name/price labels on the zoomed-out ALL overview so only system names, planets and "
            + "orbits show; labels appear as the camera zooms into a sector or onto a moon.");
        // The AcceptableValueRange makes BepInEx clamp saved or edited values into 0.6 to 1.6, so
        // readers can rely on that range.
        MapScale = config.Bind(
            "StarMap",
            "MapScale",
            1f,
            new ConfigDescription(
                "Size of planets and labels on the Star Map: 0.6 (small, more room) to 1.6 (large, easier to read).",
                new AcceptableValueRange<float>(0.6f, 1.6f)));
        // Clamped by BepInEx into 0 to 3 in the same way, so 0 is the slowest value readers ever
        // see.
        OrbitSpeed = config.Bind(
            "StarMap",
            "OrbitSpeed",
            1f,
            new ConfigDescription(
                "How fast planets and moons go round on the Star Map: 0 (still) to 3. "
                + "At 1 a system's outer planets take about two and a half minutes per turn.",
                new AcceptableValueRange<float>(0f, 3f)));
        ExtraPlanets = config.Bind(
            "StarMap",
            "ExtraPlanets",
            StarMapExtraPlanets.Few,
            "Decorative planets (no route) that fill out each solar system on the Star Map: "
            + "None, Few or Many.");
        TargetSquare = config.Bind(
            "StarMap",
            "TargetSquare",
            false,
            "Draw a square target marker around the moon you're zoomed onto, and around the moon you're orbiting.");
        ShowOrbitRings = config.Bind(
            "StarMap",
            "ShowOrbitRings",
            true,
            "Draw the orbit lines of planets and moons on the Star Map (the selected moon's orbit "
            + "still lights up when off).");
        ShowSectorFrames = config.Bind(
            "StarMap",
            "ShowSectorFrames",
            false,
            "Draw a thin frame around each sector's solar system on the Star Map.");

        // Seeds the remembered preset from the saved value; a saved Off leaves it at Classic, so a
        // later SetOn opens Classic.
        if (Mode.Value != StarMapMode.Off) _lastPreset = Mode.Value;
        // _lastPreset is updated before the UI is notified, so ActivePreset already reports the
        // new mode when OnSettingsChanged runs; switching to Off keeps the previous preset
        // remembered.
        Mode.SettingChanged += (_, _) => {
            if (Mode.Value != StarMapMode.Off) _lastPreset = Mode.Value;
            StarMapUi.OnSettingsChanged();
        };
        // These settings all lead to the same OnSettingsChanged call; OrbitSpeed,
        // HideHudOnStarMap, TargetSquare, ShowOrbitRings and ShowSectorFrames get no handler in
        // this class.
        Grouping.SettingChanged += (_, _) => StarMapUi.OnSettingsChanged();
        Connections.SettingChanged += (_, _) => StarMapUi.OnSettingsChanged();
        ShowLockedMoons.SettingChanged += (_, _) => StarMapUi.OnSettingsChanged();
        HideLockedNames.SettingChanged += (_, _) => StarMapUi.OnSettingsChanged();
        ShowAllMoons.SettingChanged += (_, _) => StarMapUi.OnSettingsChanged();
        Gordion.SettingChanged += (_, _) => StarMapUi.OnSettingsChanged();
        ShowWeatherIcons.SettingChanged += (_, _) => StarMapUi.OnSettingsChanged();
        ShowCostOnLabels.SettingChanged += (_, _) => StarMapUi.OnSettingsChanged();
        CrtEffects.SettingChanged += (_, _) => StarMapUi.OnSettingsChanged();
        PlanetAnimations.SettingChanged += (_, _) => StarMapUi.OnSettingsChanged();
        ShowSideList.SettingChanged += (_, _) => StarMapUi.OnSettingsChanged();
        ShowOrbitalSystems.SettingChanged += (_, _) => StarMapUi.OnSettingsChanged();
        HideLabelsOnAllView.SettingChanged += (_, _) => StarMapUi.OnSettingsChanged();
        MapScale.SettingChanged += (_, _) => StarMapUi.OnSettingsChanged();
        ExtraPlanets.SettingChanged += (_, _) => StarMapUi.OnSettingsChanged();

        // Custom map data and catalog integrations are set up before the StarMapHooks patches are
        // applied and before the UI host exists.
        StarMapCustom.EnsureExampleAndReload();
        StarMapCatalog.InitIntegrations();
        h.PatchAll(typeof(StarMapHooks));
        SettingsRows.Add(h, "Star map:", Mode);

        // The host carries StarMapUi. HideAndDontSave keeps it out of the hierarchy and scene
        // saves, and DontDestroyOnLoad lets it survive scene changes, so one UI component lasts
        // the whole session.
        var host = new GameObject("ZenlaVexStarMapHost");
        host.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<StarMapUi>();
    }

    /// <summary>ON: the last mode chosen (always a real mode).</summary>
    internal static void SetOn() {
        // Falls back to Classic if the remembered preset were Off, which the shown assignments
        // never allow, so this restores the last real mode. Writing Mode fires its change handler,
        // which refreshes the UI.
        if (Mode != null) Mode.Value = _lastPreset == StarMapMode.Off ? StarMapMode.Classic : _lastPreset;
    }

    internal static void SetOff() {
        // Leaves _lastPreset untouched, so SetOn can bring back the mode that was active before.
        if (Mode != null) Mode.Value = StarMapMode.Off;
    }

    /// <summary>Switch to a preset: picks it as the mode and resets grouping/connections to Auto.</summary>
    internal static void SetPreset(StarMapMode preset) {
        // Off goes through SetOff so that _lastPreset is never overwritten with Off.
        if (preset == StarMapMode.Off) { SetOff(); return; }
        _lastPreset = preset;
        // Overrides are cleared so the new preset's grouping and connections apply through the
        // Effective properties. Mode is written last so that its change handler sees the reset
        // values, with _lastPreset already updated.
        if (Grouping != null) Grouping.Value = StarMapGrouping.Auto;
        if (Connections != null) Connections.Value = StarMapConnections.Auto;
        if (Mode != null) Mode.Value = preset;
    }
}

// The settings' choices. SettingsRows writes a dropdown index back as the enum value, so each
// runs 0, 1, 2… in declaration order; Off stays 0, the default that closes the map.
internal enum StarMapMode { Off, Classic, ByRisk, ByMod }
internal enum StarMapGrouping { Auto, Price, Risk, Mod, Custom }
internal enum StarMapConnections { Auto, HubOnly, Chain, CustomOnly, None }
internal enum StarMapGordion { Orbit, Box, Hidden }
internal enum StarMapExtraPlanets { None, Few, Many }
