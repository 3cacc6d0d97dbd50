/*
 * Harmony patches that wire the star map into the game's terminal and HUD. ParseStarMapCommands
 * runs before the game's sentence parser and answers star map commands with one of two reused
 * nodes: a text reply node, or a marker node whose load is caught in OnLoadNewNode to redraw the
 * map. After every node load, OnLoadNewNode decides whether to show the map, show a moon briefing,
 * or close the map, and it records confirmed routes through StarMapDiscovery, as the orbit-level
 * hook also does. SubmitArrowSelectedMoon takes over Enter on the full map when nothing was typed,
 * and FadeHudUnderStarMap eases the player's HUD out each frame while StarMapUi asks for it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ZenlaVex
{
    /// <summary>
    /// Star map commands, terminal display, startup availability.
    /// Never changes input—the game's normal keyword routing handles aliases, menu jumps, autocomplete, and OnSubmit.
    /// </summary>
    [HarmonyPatch]
    internal static class StarMapHooks
    {
        /// <summary>
        /// Accessor for the Terminal's private totalCostOfItems field. It is written before a route
        /// preview chosen on the map is loaded.
        /// </summary>
        private static readonly AccessTools.FieldRef<Terminal, int> TotalCostOfItems =
            AccessTools.FieldRefAccess<Terminal, int>("totalCostOfItems");

        /// <summary>
        /// Set on the first call, so the plugin lookup and the patch happen at most once per
        /// session.
        /// </summary>
        private static bool _otherArrowsChecked;
        /// <summary>
        /// Reply node shared by every text command. MakeCmdNode creates it on first use, and each
        /// command replaces its text.
        /// </summary>
        private static TerminalNode _cmdNode;
        /// <summary>
        /// Marker node shared by every redraw. OnLoadNewNode recognizes it by its name.
        /// </summary>
        private static TerminalNode _starMapNode;
        /// <summary>
        /// Set by 'moons text' so that the next catalogue load shows the vanilla list instead of
        /// opening the map. OnLoadNewNode clears it when that load arrives with auto-open on.
        /// </summary>
        private static bool _suppressNextMoonsOpen;

        // ---- fade the player's own gameplay HUD while the fullscreen map is open ------------------

        // The weight counter, push-to-talk icon and control-tip lines are not part of the
        // HUD elements' canvas groups, so they stay visible over the map: capped to the fade
        // here. Located once per HUD instance, with a CanvasGroup added where one is missing.
        private static HUDManager _groupsOwner;
        /// <summary>
        /// Canvas groups collected for _groupsOwner. The list is rebuilt whenever a different
        /// HUDManager instance runs the postfix.
        /// </summary>
        private static readonly List<CanvasGroup> ExtraHudGroups = new List<CanvasGroup>();
        /// <summary>
        /// Fade amount from 0 (HUD as the game sets it) to 1 (fully hidden). The alpha cap applied
        /// is 1 - _hudFade.
        /// </summary>
        private static float _hudFade;
        /// <summary>
        /// Whether the previous frame was fading. This lets one more pass run after the fade
        /// reaches 0, so the extra groups are restored to full alpha.
        /// </summary>
        private static bool _wasFadingHud;

        // ---- GeneralImprovements terminal arrow keys (command history / radar-map switching) ------

        /// <summary>
        /// GeneralImprovements' terminal Update patch handles the arrow keys itself (command
        /// history, radar switching), so the fullscreen map can't turn them off the way it does
        /// in the text-list view. Instead of unpatching it globally -- which would lose command
        /// history and radar switching everywhere else in the game -- a second Prefix on that
        /// single method skips it while the map is open. Resolved at runtime so there's no
        /// compile-time dependency on that mod.
        /// </summary>
        internal static void HoldOtherModsArrowKeys()
        {
            if (_otherArrowsChecked) return;
            _otherArrowsChecked = true;
            try
            {
                BepInEx.PluginInfo info;
                // Looks the plugin up by its GUID. If it is absent or has no instance, there is
                // nothing to hold.
                if (!Chainloader.PluginInfos.TryGetValue("ShaosilGaming.GeneralImprovements", out info)
                    || info.Instance == null)
                    return; // not installed
                // The patch class and its Update(Terminal) method are found by name in that
                // plugin's assembly. The parameter list must match exactly, or update stays null.
                var asm = info.Instance.GetType().Assembly;
                var patchType = asm.GetType("GeneralImprovements.Patches.TerminalPatch", false);
                var update = patchType != null
                    ? AccessTools.Method(patchType, "Update", new[] { typeof(Terminal) })
                    : null;
                if (update == null)
                    return; // changed or stripped in a later version: the map just shares its arrows
                // Patched under its own Harmony id, with SkipWhileStarMap as a prefix on that
                // single method only.
                var harmony = new Harmony("zenlavex.starmap.arrows");
                harmony.Patch(update,
                    prefix: new HarmonyMethod(typeof(StarMapHooks), nameof(SkipWhileStarMap)));
                Plugin.Log.LogInfo(
                    "Star map: GeneralImprovements' terminal arrow keys (command history, radar switch) "
                    + "pause while the map is open");
            }
            catch (Exception ex)
            {
                // Any reflection or patching failure is only logged, and the other mod's arrow
                // handling stays active while the map is open.
                Plugin.Log.LogWarning(
                    $"Star map: couldn't hold GeneralImprovements' arrow keys: {ex.Message}");
            }
        }

        /// <summary>
        /// Harmony prefix that returns false, skipping the patched Update, exactly while
        /// StarMapUi.IsFullView is true.
        /// </summary>
        private static bool SkipWhileStarMap() => !StarMapUi.IsFullView;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(HUDManager), "Update")]
        private static void FadeHudUnderStarMap(HUDManager __instance)
        {
            if (__instance == null) return;

            // The fade moves 9 units per second of unscaled time, so going from 0 to 1 takes about
            // 0.11 s, even if the game's time scale is changed.
            float target = StarMapUi.ShouldHidePlayerHud ? 1f : 0f;
            if (Mathf.Abs(_hudFade - target) > 0.001f)
                _hudFade = Mathf.MoveTowards(_hudFade, target, Time.unscaledDeltaTime * 9f);

            bool fading = _hudFade > 0.001f;
            // Fast path: nothing is touched once the fade has settled at 0 and the restoring pass
            // has already run.
            if (!fading && !_wasFadingHud)
                return;

            // Canvas groups belong to one HUD instance, so they are collected again when a
            // different HUDManager runs this postfix.
            if (_groupsOwner != __instance)
                CollectExtraHudGroups(__instance);

            // Example: _hudFade 0.4 gives cap 0.6, so an element the game shows at alpha 1 drops
            // to 0.6, while one already at 0.3 stays at 0.3.
            float cap = 1f - _hudFade;

            // Canvas siblings: capped here so default and GeneralImprovements
            // visibility logic can both run before this final cap.
            for (int g = 0; g < ExtraHudGroups.Count; g++)
            {
                CanvasGroup group = ExtraHudGroups[g];
                if (group != null)
                    group.alpha = fading ? Mathf.Min(group.alpha, cap) : 1f;
            }

            _wasFadingHud = fading;
            if (!fading)
                return;

            // Standard HUD elements. Caps instead of overrides leave the game's own
            // visibility logic intact.
            CapHud(__instance.PlayerInfo, cap);
            CapHud(__instance.Inventory, cap);
            CapHud(__instance.Tooltips, cap);
            CapHud(__instance.Clock, cap);
            CapHud(__instance.Compass, cap);
            CapHud(__instance.InstabilityCounter, cap);
        }

        private static void CapHud(HUDElement element, float cap)
        {
            // Only lowers alpha and never raises it, so an element the game has hidden or dimmed
            // stays that way.
            if (element != null && element.canvasGroup != null
                && element.canvasGroup.alpha > cap)
                element.canvasGroup.alpha = cap;
        }

        /// <summary>Canvas groups of the extra HUD parts, fetched once per hud instance.</summary>
        private static void CollectExtraHudGroups(HUDManager hud)
        {
            // The owner is recorded before collecting, so the collection isn't repeated for this
            // HUD even if every target is null.
            _groupsOwner = hud;
            ExtraHudGroups.Clear();

            var targets = new List<Component>
            {
                hud.weightCounter,
                hud.PTTIcon,
            };
            if (hud.controlTipLines != null)
                targets.AddRange(hud.controlTipLines);

            foreach (Component c in targets)
            {
                if (c == null)
                    continue;
                CanvasGroup group = c.GetComponent<CanvasGroup>();
                // A CanvasGroup added here stays on the object, so one alpha value covers it and
                // its children on every later frame.
                if (group == null)
                    group = c.gameObject.AddComponent<CanvasGroup>();
                // Contains guards against two targets that share a GameObject, and therefore share
                // one group, being capped twice.
                if (!ExtraHudGroups.Contains(group))
                    ExtraHudGroups.Add(group);
            }
        }

        /// <summary>
        /// With free text typed first, commands still run via normal OnSubmit.
        /// Otherwise the map intercepts Enter before text parse so highlighted is always selected.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Terminal), "OnSubmit")]
        [HarmonyPriority(Priority.High)]
        private static bool SubmitArrowSelectedMoon(Terminal __instance)
        {
            // Enter is taken over only while the player is using the terminal and the full-screen
            // map is open; otherwise vanilla OnSubmit runs.
            if (__instance == null || !__instance.terminalInUse || !StarMapUi.IsFullView)
                return true;

            // Typed keyword: vanilla parse + ShowNewStarMap / OnLoadNewNode.
            if (__instance.textAdded > 0)
                return true;

            // When TryHandleArrowEnter returns true, Enter is consumed (returning false skips
            // vanilla OnSubmit), even if it yields no node to load.
            if (StarMapUi.TryHandleArrowEnter(__instance, out TerminalNode node))
            {
                if (node != null)
                {
                    // -2 marks a route-preview node (see TryResolveMoonNode). Its itemCost is
                    // copied into totalCostOfItems before the node is loaded.
                    if (node.buyRerouteToMoon == -2)
                        TotalCostOfItems(__instance) = node.itemCost;

                    __instance.LoadNewNode(node);
                    // After loading, the input field is activated and selected again so the player
                    // can keep typing.
                    __instance.screenText.ActivateInputField();
                    __instance.screenText.Select();
                }
                return false;
            }

            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
        [HarmonyPriority(Priority.High)]
        private static bool ParseStarMapCommands(Terminal __instance, ref TerminalNode __result)
        {
            if (__instance == null || __instance.screenText == null)
                return true;

            // textAdded counts the characters typed after the existing screen text, so the command
            // is the last textAdded characters. A zero or out-of-range count leaves the parsing to
            // vanilla.
            string full = __instance.screenText.text;
            if (string.IsNullOrEmpty(full) || __instance.textAdded <= 0
                || __instance.textAdded > full.Length)
                return true;

            string typed = full.Substring(full.Length - __instance.textAdded).Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(typed))
                return true;
            // Example: a screen ending in "  Starmap   RISK " with textAdded 17 becomes "starmap
            // risk" after trimming, lowercasing and collapsing repeated spaces.
            while (typed.Contains("  "))
                typed = typed.Replace("  ", " ");

            // Returns the game's own 'moons' result node after setting the suppress flag and
            // hiding the map, so the text list shows for this one load. If no such keyword node
            // exists, vanilla parsing handles the words.
            if (typed == "moons text" || typed == "moons list" || typed == "moon text")
            {
                TerminalNode vanilla = FindMoonsCatalogueNode(__instance);
                if (vanilla != null)
                {
                    _suppressNextMoonsOpen = StarMap.AutoOpen; // with auto-open off the list shows anyway
                    StarMapUi.Hide();
                    __result = vanilla;
                    return false;
                }
                return true;
            }

            if (typed == "starmap on" || typed == "map on")
            {
                // Turning the star map on also hides any open map, so only the preset help text
                // shows.
                StarMap.SetOn();
                StarMapUi.Hide();
                // Direct result (not MoonsCatalogue).
                __result = MakeCmdNode(
                    "\n\n[STAR MAP]\n\n"
                    + $"Star map preset: {StarMap.ActivePreset}.\n"
                    + "You can also pick a preset in Settings -> Star map.\n\n"
                    + "Presets:\n"
                    + "  starmap classic  - Sector constellations (default)\n"
                    + "  starmap risk     - Grouped by risk grade + chains\n"
                    + "  starmap mod      - Grouped by mod pack + hub web\n"
                    + "  starmap off      - Return 'moons' to text list\n"
                    + "  starmap reload   - Reload starmap_custom.json\n"
                    + "  starmap export   - Dump current moons to starmap_export.json\n"
                    + "  starmap info     - Show config & charted moons status\n\n");
                return false;
            }
            if (typed == "starmap off" || typed == "map off")
            {
                StarMap.SetOff();
                StarMapUi.Hide();
                __result = MakeCmdNode(
                    "\n\n[STAR MAP]\n\n"
                    + "Star map on 'moons': OFF.\n"
                    + "Typing 'moons' now shows the text moons list.\n\n"
                    + "Type 'starmap' anytime to view the Star Map manually,\n"
                    + "or 'starmap on' (or Settings -> Star map) to turn it back on.\n\n");
                return false;
            }
            if (typed == "starmap classic" || typed == "map classic")
            {
                // Preset commands return the marker node, so the map is redrawn with the new
                // preset straight away.
                StarMap.SetPreset(StarMapMode.Classic);
                __result = MakeStarMapNode();
                return false;
            }
            if (typed == "starmap risk" || typed == "map risk" || typed == "starmap byrisk")
            {
                StarMap.SetPreset(StarMapMode.ByRisk);
                __result = MakeStarMapNode();
                return false;
            }
            if (typed == "starmap mod" || typed == "map mod" || typed == "starmap bymod")
            {
                StarMap.SetPreset(StarMapMode.ByMod);
                __result = MakeStarMapNode();
                return false;
            }
            if (typed == "starmap reload" || typed == "map reload")
            {
                // Reload redraws the map only if it was already open. Otherwise it replies with
                // the file count StarMapCustom reports.
                StarMapCustom.Reload();
                if (StarMapUi.IsOpen)
                    __result = MakeStarMapNode();
                else
                    __result = MakeCmdNode(
                        $"\n\n[STAR MAP]\n\nReloaded custom Star Map config ({StarMapCustom.LoadedFileCount} file(s) loaded).\nType 'moons' or 'starmap' to view.\n\n");
                return false;
            }
            if (typed == "starmap export" || typed == "map export")
            {
                // The export is built from the terminal's current catalogue. An empty or null path
                // from ExportCurrentCatalog is reported as a failure.
                var moons = StarMapCatalog.BuildCatalog(__instance);
                string path = StarMapCustom.ExportCurrentCatalog(moons);
                StarMapUi.Hide();
                if (!string.IsNullOrEmpty(path))
                    __result = MakeCmdNode(
                        $"\n\n[STAR MAP EXPORT]\n\nExported {moons.Count} moons to:\n  {path}\n\nCopy entries into starmap_custom.json (or a modpack\nstarmap.json) and run 'starmap reload' to apply.\n\n");
                else
                    __result = MakeCmdNode(
                        "\n\n[STAR MAP EXPORT]\n\nExport failed — check BepInEx log for details.\n\n");
                return false;
            }
            if (typed == "starmap discover all" || typed == "map discover all")
            {
                // Adds both the resolved short name (passing default as the second argument) and
                // the PlanetName of every non-null level, so IsDiscovered matches either form. The
                // save file is written at most once, inside DiscoverAll.
                StartOfRound sor = StartOfRound.Instance;
                var names = new List<string>();
                if (sor != null && sor.levels != null)
                {
                    foreach (SelectableLevel level in sor.levels)
                    {
                        if (level == null) continue;
                        names.Add(StarMapCatalog.ResolveShortNamePublic(level, default));
                        if (!string.IsNullOrWhiteSpace(level.PlanetName))
                            names.Add(level.PlanetName);
                    }
                }
                StarMapDiscovery.DiscoverAll(names);
                if (StarMapUi.IsOpen)
                    __result = MakeStarMapNode();
                else
                    __result = MakeCmdNode(
                        $"\n\n[STAR MAP]\n\nCharted all installed moons for this save ({StarMapDiscovery.CurrentSaveCount} recorded).\nType 'moons' or 'starmap' to view.\n\n");
                return false;
            }
            if (typed == "starmap discover reset" || typed == "map discover reset")
            {
                StarMapDiscovery.ResetCurrentSave();
                if (StarMapUi.IsOpen)
                    __result = MakeStarMapNode();
                else
                    __result = MakeCmdNode(
                        "\n\n[STAR MAP]\n\nCleared charted hidden-moon progress for this save.\nMoons with hiddenUntilRouted will stay hidden until routed again.\n\n");
                return false;
            }
            if (typed == "starmap info" || typed == "map info")
            {
                StarMapUi.Hide();
                __result = MakeCmdNode(
                    "\n\n[STAR MAP DIAGNOSTICS]\n\n"
                    + $"  Preset       : {StarMap.ActivePreset}\n"
                    + $"  Grouping     : {StarMap.EffectiveGrouping}\n"
                    + $"  Connections  : {StarMap.EffectiveConnections}\n"
                    + $"  JSON configs : {StarMapCustom.LoadedFileCount} file(s) loaded\n"
                    + $"  Charted moons: {StarMapDiscovery.CurrentSaveCount} (current save)\n\n"
                    + "Modder commands:\n"
                    + "  starmap reload         - hot-reload JSON configs\n"
                    + "  starmap export         - dump catalog to starmap_export.json\n"
                    + "  starmap discover all   - chart all hidden moons (this save)\n"
                    + "  starmap discover reset - reset charted moons (this save)\n\n");
                return false;
            }
            if (typed.StartsWith("starmap group ") || typed.StartsWith("map group "))
            {
                // Takes the last word, so 'starmap group mod' gives "mod". Enum.TryParse ignores
                // case, and any word it rejects returns the usage text instead.
                string val = typed.Substring(typed.LastIndexOf(' ') + 1).Trim();
                if (Enum.TryParse<StarMapGrouping>(val, true, out var grouping))
                {
                    StarMap.Grouping.Value = grouping;
                    __result = StarMapUi.IsOpen
                        ? MakeStarMapNode()
                        : MakeCmdNode($"\n\n[STAR MAP]\n\nMoon grouping set to: {grouping}.\n\n");
                    return false;
                }
                __result = MakeCmdNode(
                    "\n\n[STAR MAP]\n\nGrouping options: auto, price, risk, mod, custom\nExample: starmap group mod\n\n");
                return false;
            }
            if (typed.StartsWith("starmap links ") || typed.StartsWith("map links "))
            {
                string val = typed.Substring(typed.LastIndexOf(' ') + 1).Trim();
                // The short words 'hub' and 'custom' become the enum names HubOnly and CustomOnly
                // before parsing. Any other word must match a StarMapConnections name, ignoring
                // case.
                if (val == "hub") val = "HubOnly";
                else if (val == "custom") val = "CustomOnly";
                if (Enum.TryParse<StarMapConnections>(val, true, out var connections))
                {
                    StarMap.Connections.Value = connections;
                    __result = StarMapUi.IsOpen
                        ? MakeStarMapNode()
                        : MakeCmdNode($"\n\n[STAR MAP]\n\nMoon connections set to: {connections}.\n\n");
                    return false;
                }
                __result = MakeCmdNode(
                    "\n\n[STAR MAP]\n\nConnection options: auto, hub, chain, custom, none\nExample: starmap links custom\n\n");
                return false;
            }
            if (typed == "starmap hide" || typed == "starmap close")
            {
                StarMapUi.Hide();
                __result = MakeCmdNode("\n\n[STAR MAP]\n\nStar Map closed.\n\n");
                return false;
            }

            // Sector navigation while Map view is open
            if (StarMapUi.IsFullView)
            {
                // These words act as sector commands only while the full map is open; otherwise
                // 'next', 'all', 't1' and the rest fall through to vanilla parsing. Every match
                // returns the marker node so the new sector is drawn.
                if (typed == "next" || typed == "prev"
                    || typed == "all" || typed == "open"
                    || typed == "t0" || typed == "t1" || typed == "t2" || typed == "t3" || typed == "t4"
                    || typed == "tier 0" || typed == "tier 1" || typed == "tier 2"
                    || typed == "tier 3" || typed == "tier 4")
                {
                    if (typed == "next") StarMapUi.StepSector(1);
                    else if (typed == "prev") StarMapUi.StepSector(-1);
                    else StarMapUi.SelectSectorByCommand(typed);
                    __result = MakeStarMapNode();
                    return false;
                }
            }

            // Show Star Map (does NOT navigate to a moon). Second 'starmap' closes.
            // If Star Map is OFF, this still works — it is a one-time peek.
            if (typed == "starmap" || typed == "map" || typed == "star map")
            {
                // A second 'starmap' while the map is open closes it. The peek works whether or
                // not auto-open is on.
                if (StarMapUi.IsOpen)
                {
                    StarMapUi.Hide();
                    __result = MakeCmdNode(
                        "\n\n[STAR MAP]\n\nStar Map toggled OFF.\n"
                        + "Type 'starmap' or 'moons' to turn it back on.\n\n");
                    return false;
                }
                __result = MakeStarMapNode();
                return false;
            }

            // Unrecognized text is left to the game's own parser.
            return true;
        }

        /// <summary>
        /// When route/info comes from the MAP (selected or buffer), draw that moon's briefing
        /// on-screen instead of leaving the Star Map. Text-list 'moons' stays MoonsCatalogue.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Terminal), "LoadNewNode")]
        [HarmonyPriority(Priority.Last)]
        private static void OnLoadNewNode(Terminal __instance, TerminalNode node)
        {
            if (__instance == null || node == null)
                return;

            // Internal Star Map node: re-draw from the renderer so the display is populated.
            if (string.Equals(node.name, "ZenlaVexStarMapActive", StringComparison.Ordinal))
            {
                // The previous persistent image is cleared first, so nothing from an earlier
                // screen shows behind the redrawn map.
                ClearViewMonitor(__instance);
                StarMapUi.ShowOnTerminal(__instance);
                return;
            }

            // Never hijack image or video monitor screens.
            bool isVanillaScanScreen = node.persistentImage || node.displayTexture != null || node.displayVideo != null;
            // A node that carries an image or video closes the map and keeps the vanilla screen as
            // it is.
            if (isVanillaScanScreen)
            {
                if (StarMapUi.IsOpen)
                    StarMapUi.Hide();
                return;
            }

            // Own Star Map on/off: MoonsCatalogue shows the map; off leaves vanilla text.
            if (IsMoonsCatalogueNode(node) && StarMap.AutoOpen)
            {
                // Consumes the flag set by 'moons text', so this one catalogue load shows the text
                // list and later ones open the map again.
                if (_suppressNextMoonsOpen)
                {
                    _suppressNextMoonsOpen = false;
                    StarMapUi.Hide();
                    return;
                }
                // MoonsCatalogue while full map is showing closes the map.
                if (StarMapUi.IsFullView)
                {
                    StarMapUi.Hide();
                    return;
                }
                ClearViewMonitor(__instance);
                StarMapUi.ShowOnTerminal(__instance);
                return;
            }

            // Moon nodes are taken over when auto-open is on or the map is already showing. Only a
            // confirmed route charts the moon for this save; previews and info screens do not.
            if (StarMap.AutoOpen || StarMapUi.IsOpen)
            {
                if (TryResolveMoonNode(node, out SelectableLevel level, out MoonBriefingKind kind))
                {
                    if (kind == MoonBriefingKind.Confirmed)
                        StarMapDiscovery.MarkDiscovered(level);
                    ClearViewMonitor(__instance);
                    StarMapUi.ShowMoonBriefing(__instance, level, kind);
                    return;
                }
                // Cancelling while a briefing is shown returns to the map instead of showing the
                // vanilla cancel text.
                if (StarMapUi.IsBriefing && IsCancelNode(node))
                {
                    ClearViewMonitor(__instance);
                    StarMapUi.ShowOnTerminal(__instance);
                    return;
                }
            }

            // Any other node closes the map, so it never sits over unrelated screens.
            if (StarMapUi.IsOpen)
                StarMapUi.Hide();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StartOfRound), "SetMapScreenInfoToCurrentLevel")]
        private static void OnOrbitLevelChanged(StartOfRound __instance)
        {
            // Charts the current level whenever StartOfRound updates the map screen to it,
            // independent of the terminal.
            if (__instance != null && __instance.currentLevel != null)
                StarMapDiscovery.MarkDiscovered(__instance.currentLevel);
        }

        /// <summary>
        /// Gives StarMapUi.Prewarm the terminal each time a Terminal starts.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Terminal), "Start")]
        private static void PrewarmOnStart(Terminal __instance) =>
            StarMapUi.Prewarm(__instance);

        /// <summary>
        /// Leaving the terminal always closes an open map.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Terminal), "QuitTerminal")]
        private static void OnQuitTerminal()
        {
            if (StarMapUi.IsOpen)
                StarMapUi.Hide();
        }

        private static bool TryResolveMoonNode(TerminalNode node, out SelectableLevel level,
            out MoonBriefingKind kind)
        {
            // Checks happen in order: a confirmed route (an index in buyRerouteToMoon), then a
            // route preview (-2, with the moon taken from the first option that routes to a valid
            // level), then planet info (displayPlanetInfo). Each index must fall inside sor.levels
            // and point to a non-null level; for example, buyRerouteToMoon 3 with 10 levels gives
            // levels[3] as Confirmed.
            level = null;
            kind = MoonBriefingKind.None;
            StartOfRound sor = StartOfRound.Instance;
            if (node == null || sor == null || sor.levels == null)
                return false;

            if (node.buyRerouteToMoon >= 0 && node.buyRerouteToMoon < sor.levels.Length
                && sor.levels[node.buyRerouteToMoon] != null)
            {
                level = sor.levels[node.buyRerouteToMoon];
                kind = MoonBriefingKind.Confirmed;
                return true;
            }

            // Preview screen (Route → Confirm): buyRerouteToMoon == -2, moon is in terminalOptions
            if (node.buyRerouteToMoon == -2
                && node.terminalOptions != null)
            {
                foreach (CompatibleNoun opt in node.terminalOptions)
                {
                    if (opt != null && opt.result != null
                        && opt.result.buyRerouteToMoon >= 0 && opt.result.buyRerouteToMoon < sor.levels.Length
                        && sor.levels[opt.result.buyRerouteToMoon] != null)
                    {
                        level = sor.levels[opt.result.buyRerouteToMoon];
                        if (level != null)
                        {
                            kind = MoonBriefingKind.RouteConfirm;
                            return true;
                        }
                    }
                }
            }

            if (node.displayPlanetInfo >= 0 && node.displayPlanetInfo < sor.levels.Length
                && sor.levels[node.displayPlanetInfo] != null)
            {
                level = sor.levels[node.displayPlanetInfo];
                kind = MoonBriefingKind.Info;
                return true;
            }

            return false;
        }

        private static bool IsCancelNode(TerminalNode node)
        {
            if (node == null) return false;
            // Both strings are lowercased, so the name match on "cancel" or "deny" and the text
            // match on either spelling of "cancelled" ignore case.
            string id = (node.name ?? "").ToLowerInvariant();
            string text = (node.displayText ?? "").ToLowerInvariant();
            return id.Contains("cancel") || id.Contains("deny")
                || text.Contains("cancelled") || text.Contains("canceled");
        }

        /// <summary>Drop the persistent image left on the terminal monitor.</summary>
        private static void ClearViewMonitor(Terminal terminal)
        {
            if (terminal == null) return;
            // Clearing displayingPersistentImage and disabling terminalImage stops an earlier scan
            // image from showing under the map text.
            terminal.displayingPersistentImage = null;
            if (terminal.terminalImage != null)
                terminal.terminalImage.enabled = false;
        }

        /// <summary>True for vanilla routing/exomoons catalogue text (not the visual map).</summary>
        private static bool IsMoonsCatalogueNode(TerminalNode node)
        {
            if (node == null) return false;
            // Any one of three tests is enough: the node is named MoonsCatalogue, its text
            // contains the catalogue's welcome line, or its text has a [planetTime] placeholder on
            // a node that neither routes nor shows planet info (both values -1).
            if (string.Equals(node.name ?? "", "MoonsCatalogue", StringComparison.OrdinalIgnoreCase))
                return true;
            string text = node.displayText ?? "";
            if (text.IndexOf("Welcome to the exomoons catalogue", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (text.IndexOf("[planetTime]", StringComparison.OrdinalIgnoreCase) >= 0
                && node.buyRerouteToMoon == -1 && node.displayPlanetInfo == -1)
                return true;
            return false;
        }

        private static TerminalNode FindMoonsCatalogueNode(Terminal terminal)
        {
            // Returns the special result of the first keyword named 'moons'. It returns null if
            // the terminal has no keyword list or no such keyword has a result.
            if (terminal?.terminalNodes?.allKeywords == null) return null;
            foreach (var kw in terminal.terminalNodes.allKeywords)
            {
                if (kw != null
                    && string.Equals(kw.word, "moons", StringComparison.OrdinalIgnoreCase)
                    && kw.specialKeywordResult != null)
                    return kw.specialKeywordResult;
            }
            return null;
        }

        /// <summary>Persists so the next screen render sees the command reply (avoid render reset).</summary>
        private static TerminalNode MakeCmdNode(string text)
        {
            // Created once and reused. DontUnloadUnusedAsset keeps Unity's unused-asset cleanup
            // from destroying it between commands. The -1 index fields mean the node buys nothing,
            // routes nowhere and shows no planet info, so TryResolveMoonNode never matches it.
            if (_cmdNode == null)
            {
                _cmdNode = ScriptableObject.CreateInstance<TerminalNode>();
                _cmdNode.name = "ZenlaVexStarMapCmd";
                _cmdNode.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _cmdNode.clearPreviousText = true;
                _cmdNode.maxCharactersToType = 35;
                _cmdNode.buyItemIndex = -1;
                _cmdNode.buyRerouteToMoon = -1;
                _cmdNode.displayPlanetInfo = -1;
                _cmdNode.shipUnlockableID = -1;
            }
            // Each call overwrites the shared node's text, so only the latest reply is kept.
            _cmdNode.displayText = text;
            return _cmdNode;
        }

        /// <summary>
        /// Internal-only result node that makes the terminal re-draw the Star Map
        /// when it is loaded.
        /// </summary>
        private static TerminalNode MakeStarMapNode()
        {
            // Set up the same way as the command node but with fixed text. Its name is the only
            // thing OnLoadNewNode checks before redrawing the map.
            if (_starMapNode == null)
            {
                _starMapNode = ScriptableObject.CreateInstance<TerminalNode>();
                _starMapNode.name = "ZenlaVexStarMapActive";
                _starMapNode.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _starMapNode.clearPreviousText = true;
                _starMapNode.maxCharactersToType = 35;
                _starMapNode.buyItemIndex = -1;
                _starMapNode.buyRerouteToMoon = -1;
                _starMapNode.displayPlanetInfo = -1;
                _starMapNode.shipUnlockableID = -1;
                _starMapNode.displayText = "\n\n"; // tiny placeholder, replaced at once
            }
            return _starMapNode;
        }
    }
}
