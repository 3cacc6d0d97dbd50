/*
 * Runs one terminal overlay that shows either the navigable star map or a single-moon briefing.
 * Static entry points forward to the one live instance registered in Awake. Opening goes through
 * EnsureAttached, which builds the UI under the terminal's parent if needed. It then clears focus
 * state and rebuilds the moon catalog and pages. The map layout is rebuilt only when MapSignature
 * differs from the signature it was last built from. When the layout has systems, navigation is a
 * four-level hierarchy; otherwise it cycles sector pages, and every hierarchy move ends in
 * SyncNavSelection, which turns nav indices into a focused body or moon and refreshes the view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ZenlaVex;

/// <summary>Terminal star map, moon catalog and moon briefing on one canvas. Planet art comes from
/// StarMapArt, geometry from the map layout.</summary>
internal sealed partial class StarMapUi : MonoBehaviour
{
    /// <summary>
    /// The single live instance. Every static entry point returns early while it is null, and
    /// OnDestroy clears it only if it still points at this object.
    /// </summary>
    private static StarMapUi _instance;

    internal static bool IsOpen    => _instance != null && _instance._isOpen;
    /// <summary>
    /// Full view and briefing never overlap while open: a _briefingKind of None means the map, and
    /// any other value means the briefing panel.
    /// </summary>
    internal static bool IsFullView => _instance != null && _instance._isOpen && _instance._briefingKind == MoonBriefingKind.None;
    internal static bool IsBriefing => _instance != null && _instance._isOpen && _instance._briefingKind != MoonBriefingKind.None;
    /// <summary>
    /// The HUD is hidden only while the map is open and the terminal is in use. A missing
    /// HideHudOnStarMap config entry counts as enabled.
    /// </summary>
    internal static bool ShouldHidePlayerHud => _instance != null && _instance._isOpen && _instance._terminal != null
        && _instance._terminal.terminalInUse && (StarMap.HideHudOnStarMap == null || StarMap.HideHudOnStarMap.Value);

    private bool _isOpen;
    private MoonBriefingKind _briefingKind = MoonBriefingKind.None;
    private Terminal _terminal;
    private Transform _attachedParent;
    private CanvasGroup _scrollViewGroup;
    private GameObject _hiddenScrollbarObj;
    private TMP_FontAsset _font;
    /// <summary>
    /// Index into _pages for the sector page shown when the layout has no systems. StepSector wraps
    /// it and SwitchToPage clamps it.
    /// </summary>
    private int _activePageIdx;
    private StarMapLayoutResult _layout;

    private const int MaxMoonsPerSectorPage = 14;
    private const int SideRowPoolCount = 15;
    private const float SideBarWidthAnchor = 0.245f;
    /// <summary>
    /// Static, so the canvas-update warning is logged at most once for the whole process, not once
    /// per instance.
    /// </summary>
    private static bool _warnedCanvasError;

    /// <summary>
    /// The numeric order is the navigation depth; code compares with &gt;= NavLevel.Body, so
    /// reordering these values changes behaviour.
    /// </summary>
    private enum NavLevel { All = 0, System = 1, Body = 2, Moon = 3 }
    private NavLevel _navLevel = NavLevel.All;

    private float _orbitTime;
    private float _animTime;
    private float _lastVpW = -1f;
    private float _lastVpH = -1f;
    /// <summary>
    /// The MapSignature value the current layout was built from. Null forces RebuildMapLayout on
    /// the next open.
    /// </summary>
    private string _builtSignature;
    /// <summary>
    /// Incremented by OnSettingsChanged even when no instance exists or the map is closed.
    /// </summary>
    private static int _settingsVersion;
    private float _pageLabelH;
    private int _historyGuard;
    private bool _focusClose;
    private bool _noMatchShown;

    private GameObject _rootObj;
    private CanvasGroup _rootGroup;
    private GameObject _topBarObj;
    private GameObject _tabBarObj;
    private GameObject _botBarObj;
    private Image _frameBorder, _frameFill, _topRule, _tabRule, _botRule;
    private GameObject _sideListObj;
    private Image _sideListRule;
    private TextMeshProUGUI _sideListHeader;
    private RectTransform _sideRowsRect;
    private GameObject _gordionDockObj;
    private RectTransform _gordionDockRect;
    private Image _gordionDockRule;
    private Image _gordionDockIcon;
    private TextMeshProUGUI _gordionDockTitle;
    private TextMeshProUGUI _gordionDockSub;
    private GameObject _sell2RowObj;
    private Image _sell2Icon;
    private TextMeshProUGUI _sell2Title;
    private TextMeshProUGUI _sell2Sub;
    private GameObject _gordionCornerObj;
    private Image _gordionCornerBorder;
    private Image _gordionCornerIcon;
    private TextMeshProUGUI _gordionCornerText;
    private GameObject _mapViewportObj;
    private RawImage _starfieldImg;
    private RawImage _scanlineImg;
    private RectTransform _viewportRect;
    private RectTransform _mapWorldRect;
    private RectTransform _bodiesParent;
    private RectTransform _nodesParent;
    private RectTransform _auxLabelsParent;
    private StarMapVectorLayer _vectorLayer;

    private TextMeshProUGUI _headerLeftText;
    private TextMeshProUGUI _legendText;
    private TextMeshProUGUI _tabBarText;
    private TextMeshProUGUI _promptText;
    private TextMeshProUGUI _hintText;
    private GameObject _closeupBox;
    private Image _closeupBorder;
    private TextMeshProUGUI _closeupTitle;
    private TextMeshProUGUI _closeupBody;

    private GameObject _briefingRoot;
    private Image _briefingDivider, _briefingStatusBg;
    private TextMeshProUGUI _briefingNameText, _briefingStatusText;
    private TextMeshProUGUI _briefingInfoBody;
    private Image _briefingShowcaseBorder;
    private Image _briefingPlanetImg;
    private RectTransform _briefingPlanetRt;
    private Image _briefingReticleImg;
    private Image _briefingWeatherIcon;
    private TextMeshProUGUI _briefingWeatherText, _briefingFooterText;

    /// <summary>
    /// Registers this component as the target of the static API; a later Awake replaces the earlier
    /// instance.
    /// </summary>
    private void Awake() { _instance = this; }

    private void OnDestroy()
    {
        RestoreTerminalTextAndScrollbar();
        if (_instance == this) _instance = null;
    }

    internal static void ShowOnTerminal(Terminal terminal)
    {
        if (_instance == null || terminal == null) return;
        // A fresh open starts at the All overview with every nav index reset; a redraw of the open
        // map (a sector command) keeps its page and nav position.
        _instance.ShowMapInternal(terminal, preservePage: IsFullView);
    }

    /// <summary>Builds the map hidden, one frame later, so that the first real open is quick.</summary>
    internal static void Prewarm(Terminal terminal)
    {
        // Skipped when auto-open is off, so the map is then built only on first open.
        if (_instance == null || terminal == null || !StarMap.AutoOpen) return;
        _instance.StartCoroutine(_instance.PrewarmSoon(terminal));
    }

    private IEnumerator PrewarmSoon(Terminal terminal)
    {
        // Waits one frame first. If the map was opened in the meantime, or the terminal is null by
        // then, the prewarm is dropped.
        yield return null;
        if (_isOpen || terminal == null) yield break;

        var sw = Stopwatch.StartNew();
        int spritesBefore = StarMapArt.SpritesMade;
        try
        {
            if (!EnsureAttached(terminal)) yield break;
            StarMapHooks.HoldOtherModsArrowKeys();
            // Alpha 0 keeps the root invisible while it is active, because the layout pass below
            // only measures active objects.
            _rootGroup.alpha = 0f;
            _rootObj.SetActive(true);
            if (_mapViewportObj != null) _mapViewportObj.SetActive(true);
            if (_briefingRoot != null) _briefingRoot.SetActive(false);
            SafeForceUpdateCanvases();
            RebuildCatalogAndPages(preservePage: false);
            RebuildMapLayout();
            // Storing the signature lets the next ShowMapInternal skip RebuildMapLayout when
            // nothing relevant changed.
            _builtSignature = MapSignature();
            // Lay out the briefing panel once as well, then hide it again.
            var showcaseMoon = _allMoons.Find(m => !m.IsCompany) ?? (_allMoons.Count > 0 ? _allMoons[0] : null);
            if (showcaseMoon != null && _briefingRoot != null)
            {
                _briefingRoot.SetActive(true);
                PopulateBriefingPanel(showcaseMoon, MoonBriefingKind.RouteConfirm);
                SafeForceUpdateCanvases();
                _briefingRoot.SetActive(false);
            }
            Plugin.Log.LogInfo($"Star map prepared while the ship loaded: {sw.ElapsedMilliseconds} ms, {StarMapArt.SpritesMade - spritesBefore} planet pictures drawn");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Star map: couldn't prepare the map in advance (it's built when opened instead): " + e.Message);
            _builtSignature = null; // force a (full) build the first time it opens
        }
        finally
        {
            // Runs on success, on failure and on the early yield break when EnsureAttached fails.
            // The root stays hidden unless a real open happened meanwhile, and alpha returns to 1
            // so the next open is visible.
            if (!_isOpen && _rootObj != null) _rootObj.SetActive(false);
            if (_rootGroup != null) _rootGroup.alpha = 1f;
        }
    }

    internal static void ShowMoonBriefing(Terminal terminal, SelectableLevel level, MoonBriefingKind kind)
    {
        if (_instance == null || terminal == null || level == null) return;
        _instance.ShowBriefingInternal(terminal, level, kind);
    }

    internal static void Hide()
    {
        if (_instance == null) return;
        _instance.HideInternal();
    }

    internal static bool TryGetArrowSelectedRouteNode(Terminal terminal, out TerminalNode routeNode)
    {
        routeNode = null;
        // Works only in full map view with a focused moon. Focus is stored as a LevelId and looked
        // up in _allMoons on each call, so a moon missing from the list yields false.
        if (_instance == null || !IsFullView || _instance._arrowFocusLevelId < 0) return false;
        var moon = _instance._allMoons.Find(m => m.LevelId == _instance._arrowFocusLevelId);
        if (moon == null) return false;
        routeNode = StarMapCatalog.FindRouteAskNode(terminal, moon);
        return routeNode != null;
    }

    internal static bool TryHandleArrowEnter(Terminal terminal, out TerminalNode routeNode)
    {
        routeNode = null;
        if (_instance == null || !IsFullView) return false;
        // At Body level in system navigation, Enter on a body with child moons descends into them.
        // It returns true with a null routeNode, so the caller treats the key as handled without
        // routing.
        if (_instance.HasSystemNav && _instance._navLevel == NavLevel.Body)
        {
            var activeBody = _instance.ActiveNavBody;
            if (activeBody != null && activeBody.BodyIdx >= 0 && activeBody.HasChildren)
            {
                _instance.NavDown();
                return true;
            }
        }

        // Otherwise Enter routes to the arrow-focused moon. False means nothing was focused or no
        // route node was found for it.
        if (_instance._arrowFocusLevelId >= 0)
        {
            var moon = _instance._allMoons.Find(m => m.LevelId == _instance._arrowFocusLevelId);
            if (moon != null)
            {
                routeNode = StarMapCatalog.FindRouteAskNode(terminal, moon);
                if (routeNode != null) return true;
            }
        }
        return false;
    }

    internal static void StepSector(int delta)
    {
        if (_instance == null || !IsFullView) return;
        // With systems, sector steps cycle the All slot plus each system; without systems, they
        // wrap over pages, and a single page makes this a no-op.
        if (_instance.HasSystemNav)
        {
            _instance.CycleSystem(delta);
            return;
        }
        if (_instance._pages.Count <= 1) return;
        // C# % keeps the sign of the dividend. With 3 pages, index 0 and delta -1, next is -1 and
        // is corrected to 2.
        int next = (_instance._activePageIdx + delta) % _instance._pages.Count;
        if (next < 0) next += _instance._pages.Count;
        _instance.SwitchToPage(next);
    }

    /// <summary>Jumps the view to the system or sector page named by a command ("all", a system name or a
    /// page key/label prefix).</summary>
    internal static void SelectSectorByCommand(string cmd)
    {
        if (_instance == null) return;
        // Trims and lowercases the command and turns "tier " into "t", so "Tier 2" becomes "t2".
        // "t0" is then looked up as the key "open".
        string key = (cmd ?? "").Trim().ToLowerInvariant().Replace("tier ", "t");
        if (key == "t0") key = "open";

        if (_instance.HasSystemNav)
        {
            if (key == "all")
            {
                // Back to the ALL page too, which a page-only match such as "t1" may have left.
                _instance._activePageIdx = 0;
                _instance.ResetNavToAll();
                return;
            }
            var systems = _instance._layout.Systems;
            for (int i = 0; i < systems.Count; i++)
            {
                // A system matches by its full name, or when its shortened tab label starts with
                // the key. The first match in layout order wins and selects the System level with
                // no body chosen.
                if (string.Equals(systems[i].Name, key, StringComparison.OrdinalIgnoreCase)
                    || ShortenTabLabel(systems[i].Name).StartsWith(key, StringComparison.OrdinalIgnoreCase))
                {
                    _instance._navLevel = NavLevel.System;
                    _instance._navSystemIdx = i;
                    _instance._navBodyIdx = -1;
                    _instance._navChildIdx = -1;
                    _instance.SyncNavSelection(refreshUi: true);
                    return;
                }
            }
        }

        // With no system match, or no systems, pages are matched by CommandKey or ShortLabel
        // prefix. A command that matches nothing leaves the view unchanged.
        if (_instance._pages.Count == 0) return;
        for (int i = 0; i < _instance._pages.Count; i++)
        {
            if (string.Equals(_instance._pages[i].CommandKey, key, StringComparison.OrdinalIgnoreCase)
                || _instance._pages[i].ShortLabel.StartsWith(key, StringComparison.OrdinalIgnoreCase))
            {
                _instance.SwitchToPage(i);
                return;
            }
        }
    }

    /// <summary>A Star Map config value changed from the settings screen: restyle or close the map.</summary>
    internal static void OnSettingsChanged()
    {
        // Incremented before the instance check, so the change is counted even while the map is
        // closed.
        _settingsVersion++;
        if (_instance == null || !_instance._isOpen) return;
        // A Mode value equal to its type's default closes the map outright instead of restyling
        // it.
        if (StarMap.Mode != null && StarMap.Mode.Value == default) { _instance.HideInternal(); return; }
        // An open briefing is left as it is. Only the full map view is rebuilt, keeping the
        // current page and nav position.
        if (_instance._terminal != null && _instance._briefingKind == MoonBriefingKind.None)
            _instance.ShowMapInternal(_instance._terminal, preservePage: true); // size/placement may have changed
    }

    /// <summary>The terminal theme changed: re-read its colors and restyle the map.</summary>
    internal static void OnThemeChanged()
    {
        if (_instance == null || !_instance._isOpen || _instance._terminal == null) return;
        // Colors are re-read from the terminal and applied to the UI. The accent is then pushed to
        // the vector layer, whose vertices are marked dirty so its lines are regenerated in the
        // new color.
        _instance.ReadTerminalTheme(_instance._terminal);
        _instance.ApplyThemeColors();
        if (_instance._vectorLayer != null)
        {
            _instance._vectorLayer.AccentColor = _instance._accent;
            _instance._vectorLayer.SetVerticesDirty();
        }
    }

    /// <summary>
    /// True when the layout has at least one system. This switches the whole UI between
    /// hierarchical system navigation and flat sector pages.
    /// </summary>
    private bool HasSystemNav => _layout != null && _layout.Systems != null && _layout.Systems.Count > 0;

    /// <summary>
    /// Null at All level or when _navSystemIdx is out of range, so callers need not bounds-check it
    /// themselves.
    /// </summary>
    private StarMapSystemInfo ActiveSystem =>
        HasSystemNav && _navLevel != NavLevel.All && _navSystemIdx >= 0 && _navSystemIdx < _layout.Systems.Count
            ? _layout.Systems[_navSystemIdx]
            : null;

    /// <summary>
    /// Non-null only at Body or Moon level with an in-range body index; this relies on the NavLevel
    /// ordering.
    /// </summary>
    private StarMapNavBody ActiveNavBody
    {
        get
        {
            var sys = ActiveSystem;
            return sys != null && _navLevel >= NavLevel.Body && _navBodyIdx >= 0 && _navBodyIdx < sys.Bodies.Count
                ? sys.Bodies[_navBodyIdx]
                : null;
        }
    }

    /// <summary>
    /// The overview is the All level when systems exist. Without systems it is the all-page, or the
    /// state with no pages at all.
    /// </summary>
    private bool IsOverviewState => HasSystemNav ? _navLevel == NavLevel.All : IsCurrentPageAll;

    private bool IsCurrentPageAll => _pages.Count == 0 || (_activePageIdx >= 0 && _activePageIdx < _pages.Count && _pages[_activePageIdx].IsAllPage);
    /// <summary>
    /// Falls back to the full moon list when there are no pages or the page index is out of range.
    /// </summary>
    private List<StarMapMoon> PageMoons => _pages.Count > 0 && _activePageIdx >= 0 && _activePageIdx < _pages.Count ? _pages[_activePageIdx].Moons : _allMoons;
    /// <summary>
    /// Missing config entries fall back to defaults: labels are hidden on the overview, and the
    /// scale is 1.
    /// </summary>
    private static bool HideOverviewLabels => StarMap.HideLabelsOnAllView == null || StarMap.HideLabelsOnAllView.Value;
    private static float MapScale => StarMap.MapScale == null ? 1f : StarMap.MapScale.Value;

    /// <summary>Canvas.ForceUpdateCanvases can run UI code from other mods; an exception thrown there is
    /// caught and logged once so the map still opens.</summary>
    private static void SafeForceUpdateCanvases()
    {
        try { Canvas.ForceUpdateCanvases(); }
        catch (Exception e)
        {
            if (_warnedCanvasError) return;
            _warnedCanvasError = true;
            // The SoftMask hint is added only when that name appears in the stack trace. After the
            // first warning, later failures are swallowed without logging.
            string who = e.StackTrace != null && e.StackTrace.Contains("SoftMask") ? " (another mod's SoftMask UI component)" : "";
            Plugin.Log.LogWarning($"Star map: another mod's UI threw during a canvas update{who}; ignored so the map still opens: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Re-reads the theme on every call. The UI is rebuilt only on first use or when the terminal's
    /// resolved parent transform has changed.
    /// </summary>
    private bool EnsureAttached(Terminal terminal)
    {
        _terminal = terminal;
        var parent = ResolveTerminalParent(terminal);
        // False when no parent can be resolved; every caller then abandons the open.
        if (parent == null) return false;
        ReadTerminalTheme(terminal);
        if (_rootObj == null || _attachedParent != parent)
        {
            // The old UI is torn down before the new one is built, and the pooled row and bracket
            // lists are cleared along with it. Clearing _builtSignature forces a layout rebuild
            // under the new root.
            RestoreTerminalTextAndScrollbar();
            if (_rootObj != null) Destroy(_rootObj);
            _rootObj = null;
            _scrollViewGroup = null;
            _cornerBrackets.Clear();
            _sideRows.Clear();
            _attachedParent = parent;
            _builtSignature = null;
            BuildTerminalUi(parent);
        }
        return true;
    }

    private void ShowMapInternal(Terminal terminal, bool preservePage)
    {
        try
        {
            // Timestamps split the open into setup, screen, moons, map and rest phases. The
            // breakdown is logged only when the total reaches 30 ms.
            var sw = Stopwatch.StartNew();
            int spritesBefore = StarMapArt.SpritesMade;
            long interiorsBefore = StarMapLllBridge.InteriorsClock.ElapsedMilliseconds;
            if (!EnsureAttached(terminal)) return;
            StarMapHooks.HoldOtherModsArrowKeys();
            long tSetup = sw.ElapsedMilliseconds;

            // Clears every focus index. The telemetry trackers are set to -2, a value distinct
            // from the -1 used for no focus.
            _briefingKind = MoonBriefingKind.None;
            _typedFocusIdx = -1;
            _arrowFocusLevelId = -1;
            _lastTelemetryIdx = -2;
            _focusedBodyIdx = -1;
            _lastTelemetryBodyIdx = -2;
            // When keeping the page, as after a settings change, the nav indices survive.
            // ClampNavState repairs them below if the layout shrank.
            if (!preservePage)
            {
                _navLevel = NavLevel.All;
                _navSystemIdx = -1;
                _navBodyIdx = -1;
                _navChildIdx = -1;
            }
            ApplyThemeColors();
            _isOpen = true;
            _rootObj.SetActive(true);
            if (_mapViewportObj != null) _mapViewportObj.SetActive(true);
            if (_briefingRoot != null) _briefingRoot.SetActive(false);
            if (_closeupBox != null) _closeupBox.SetActive(false);
            BringToFront(terminal);
            long tScreen = sw.ElapsedMilliseconds;

            // Forces a canvas layout pass so sizes are current before the catalog and the map
            // layout are rebuilt.
            SafeForceUpdateCanvases();
            RebuildCatalogAndPages(preservePage);
            long tMoons = sw.ElapsedMilliseconds;

            string signature = MapSignature();
            // Rebuilds when the signature changed or no layout exists yet. Otherwise the existing
            // layout is reused and only the moon set and page sets are refreshed.
            bool rebuilt = signature != _builtSignature || _layout == null;
            if (rebuilt)
            {
                RebuildMapLayout();
                _builtSignature = signature;
            }
            else
            {
                // When the layout is reused, _moons points at the first page's moons, or at all
                // moons when there are no pages. The tab bar a briefing hid comes back as
                // RebuildMapLayout would show it.
                _moons = _pages.Count > 0 ? _pages[0].Moons : _allMoons;
                RefreshPageSets();
                if (_tabBarObj != null) _tabBarObj.SetActive(_pages.Count > 1 || _allMoons.Count > 0);
            }
            // Clamping comes before SyncNavSelection so preserved indices are valid for the
            // current layout. The UI refresh is skipped there because RefreshHeaderAndTabs runs
            // right after.
            ClampNavState();
            SyncNavSelection(refreshUi: false);
            long tMap = sw.ElapsedMilliseconds;

            RefreshHeaderAndTabs();
            CameraTarget(out _camCenter, out _camZoom);
            // The camera starts at 0.86 times the target zoom; a target of 2.0 becomes 1.72.
            _camZoom *= 0.86f;
            UpdateLivePromptAndFocus(0f);
            long total = sw.ElapsedMilliseconds;
            if (total >= 30)
            {
                Plugin.Log.LogInfo($"Star map opened in {total} ms: setup {tSetup}, screen {tScreen - tSetup}, moons {tMoons - tScreen} (interior odds {StarMapLllBridge.InteriorsClock.ElapsedMilliseconds - interiorsBefore}), "
                    + $"map {tMap - tMoons} ({(rebuilt ? "rebuilt" : "kept")}, {StarMapArt.SpritesMade - spritesBefore} planet pictures drawn), rest {total - tMap}");
            }
        }
        catch (Exception e)
        {
            // Any failure is logged in full and the overlay is hidden, so the terminal is not left
            // with a partly built map.
            Plugin.Log.LogError($"ZenlaVex StarMap failed: {e}");
            HideInternal();
        }
    }

    private void ShowBriefingInternal(Terminal terminal, SelectableLevel level, MoonBriefingKind kind)
    {
        try
        {
            var sw = Stopwatch.StartNew();
            if (!EnsureAttached(terminal)) return;
            long tSetup = sw.ElapsedMilliseconds;
            // Builds one moon from the level instead of the whole catalog. A null result closes
            // the overlay.
            var moon = StarMapCatalog.BuildSingleMoon(terminal, level);
            if (moon == null)
            {
                HideInternal();
                return;
            }
            long tMoon = sw.ElapsedMilliseconds;

            _briefingKind = kind;
            _typedFocusIdx = -1;
            _arrowFocusLevelId = -1;
            _lastTelemetryIdx = -2;
            _focusedBodyIdx = -1;
            _lastTelemetryBodyIdx = -2;
            ApplyThemeColors();
            _isOpen = true;
            _rootObj.SetActive(true);
            // The briefing shows only its own panel: the map viewport, side list, tab bar and
            // corner element are hidden, and ShowMapInternal turns the viewport back on.
            if (_mapViewportObj != null) _mapViewportObj.SetActive(false);
            if (_sideListObj != null) _sideListObj.SetActive(false);
            if (_tabBarObj != null) _tabBarObj.SetActive(false);
            if (_gordionCornerObj != null) _gordionCornerObj.SetActive(false);
            if (_briefingRoot != null) _briefingRoot.SetActive(true);
            if (_closeupBox != null) _closeupBox.SetActive(false);
            BringToFront(terminal);
            long tScreen = sw.ElapsedMilliseconds;

            PopulateBriefingPanel(moon, kind);
            UpdatePromptBarOnly();
            // Matches the overlay's layer to the terminal parent's layer.
            if (_attachedParent != null) SetLayerRecursive(_rootObj, _attachedParent.gameObject.layer);
            long total = sw.ElapsedMilliseconds;
            if (total >= 30)
                Plugin.Log.LogInfo($"Moon briefing opened in {total} ms: setup {tSetup}, moon data {tMoon - tSetup}, screen {tScreen - tMoon}, panel {total - tScreen}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"ZenlaVex MoonBriefing failed: {e}");
            HideInternal();
        }
    }

    private void SwitchToPage(int pageIdx)
    {
        if (_pages.Count == 0) return;
        // Out-of-range indices are clamped to the first or last page. Typed and arrow focus are
        // dropped because they belonged to the previous page.
        _activePageIdx = Mathf.Clamp(pageIdx, 0, _pages.Count - 1);
        _typedFocusIdx = -1;
        _arrowFocusLevelId = -1;
        _lastTelemetryIdx = -2;
        if (_closeupBox != null) _closeupBox.SetActive(false);
        RefreshPageSets();
        RefreshHeaderAndTabs();
    }

    /// <summary>
    /// Cycles arrow focus over the current page's moons, skipping locked moons when locked names
    /// are masked.
    /// </summary>
    private void StepArrowMoon(int delta)
    {
        var selectable = new List<StarMapMoon>();
        bool maskLocked = StarMap.MaskLockedNames;
        var pageMoons = PageMoons;
        for (int i = 0; i < pageMoons.Count; i++)
        {
            var moon = pageMoons[i];
            if (moon != null && !(moon.IsLocked && maskLocked)) selectable.Add(moon);
        }
        if (selectable.Count == 0) return;

        // If the focused moon is no longer selectable, FindIndex gives -1 and focus restarts at an
        // end: the first moon for a forward step, the last for a backward one.
        int current = _arrowFocusLevelId >= 0 ? selectable.FindIndex(m => m.LevelId == _arrowFocusLevelId) : -1;
        // With 4 selectable moons, focus on index 3 and delta +1, the step gives (3+1+4)%4 = 0,
        // wrapping to the first moon.
        int next = current < 0
            ? (delta > 0 ? 0 : selectable.Count - 1)
            : (current + delta + selectable.Count) % selectable.Count;
        _arrowFocusLevelId = selectable[next].LevelId;
        UpdateHintBar();
        RefreshSideList();
        RefreshGordionDock();
    }

    private void ResetNavToAll()
    {
        _navLevel = NavLevel.All;
        _navSystemIdx = -1;
        _navBodyIdx = -1;
        _navChildIdx = -1;
        _typedFocusIdx = -1;
        SyncNavSelection(refreshUi: true);
    }

    private void CycleSystem(int delta)
    {
        if (!HasSystemNav) return;
        int systemCount = _layout.Systems.Count;
        if (systemCount == 0) return;
        int slots = systemCount + 1; // slot 0 is the "all" overview
        // Maps the state to a slot: All, or no system chosen, is slot 0, and system i is slot i+1.
        int current = _navLevel == NavLevel.All || _navSystemIdx < 0 ? 0 : _navSystemIdx + 1;
        // The double modulo wraps negative steps. With 3 systems (4 slots), slot 0 and delta -1,
        // ((-1 % 4) + 4) % 4 = 3, which is the last system.
        int next = ((current + delta) % slots + slots) % slots;
        if (next == 0)
        {
            ResetNavToAll();
            return;
        }
        _navLevel = NavLevel.System;
        _navSystemIdx = next - 1;
        _navBodyIdx = -1;
        _navChildIdx = -1;
        _typedFocusIdx = -1;
        SyncNavSelection(refreshUi: true);
    }

    private void NavLeftRight(int delta)
    {
        if (!HasSystemNav) return;
        if (_layout.Systems.Count == 0) return;
        // Left and right move within the current level: systems at All or System, bodies at Body,
        // child moons at Moon, each wrapping around.
        if (_navLevel == NavLevel.All || _navLevel == NavLevel.System)
        {
            CycleSystem(delta);
            return;
        }
        var sys = ActiveSystem;
        // A system that is missing or has no bodies drops the view back to the overview.
        if (sys == null || sys.Bodies.Count == 0)
        {
            ResetNavToAll();
            return;
        }
        if (_navLevel == NavLevel.Body)
        {
            int bodyCount = sys.Bodies.Count;
            // With no body selected yet, the first body is taken whatever the direction.
            _navBodyIdx = _navBodyIdx < 0 ? 0 : (_navBodyIdx + delta + bodyCount) % bodyCount;
            _navChildIdx = -1;
            SyncNavSelection(refreshUi: true);
            return;
        }
        if (_navLevel == NavLevel.Moon)
        {
            var body = ActiveNavBody;
            // A body with no child moons steps the view back up to Body level.
            if (body == null || body.ChildMoons.Count == 0)
            {
                _navLevel = NavLevel.Body;
                _navChildIdx = -1;
                SyncNavSelection(refreshUi: true);
                return;
            }
            int childCount = body.ChildMoons.Count;
            _navChildIdx = _navChildIdx < 0 ? 0 : (_navChildIdx + delta + childCount) % childCount;
            SyncNavSelection(refreshUi: true);
        }
    }

    private void NavDown()
    {
        if (!HasSystemNav) return;
        int systemCount = _layout.Systems.Count;
        if (systemCount == 0) return;
        // From All, the view enters the first system. With only one system that has bodies, it
        // goes straight to that system's first body, because the System level would offer no
        // choice.
        if (_navLevel == NavLevel.All)
        {
            _navSystemIdx = 0;
            _navLevel = NavLevel.System;
            _navBodyIdx = -1;
            _navChildIdx = -1;
            if (systemCount == 1 && _layout.Systems[0].Bodies.Count > 0)
            {
                _navLevel = NavLevel.Body;
                _navBodyIdx = 0;
            }
            SyncNavSelection(refreshUi: true);
            return;
        }
        // A system with no bodies stays at System level and skips the refresh.
        if (_navLevel == NavLevel.System)
        {
            var sys = ActiveSystem;
            if (sys != null && sys.Bodies.Count > 0)
            {
                _navLevel = NavLevel.Body;
                _navBodyIdx = 0;
                _navChildIdx = -1;
                SyncNavSelection(refreshUi: true);
            }
            return;
        }
        // Enters the Moon level only for a body with children, starting at its first child moon.
        if (_navLevel == NavLevel.Body)
        {
            var body = ActiveNavBody;
            if (body != null && body.HasChildren)
            {
                _navLevel = NavLevel.Moon;
                _navChildIdx = 0;
                SyncNavSelection(refreshUi: true);
            }
        }
    }

    private void NavUp()
    {
        if (!HasSystemNav) return;
        if (_navLevel == NavLevel.Moon)
        {
            _navLevel = NavLevel.Body;
            _navChildIdx = -1;
            SyncNavSelection(refreshUi: true);
            return;
        }
        if (_navLevel == NavLevel.Body)
        {
            // With at most one system, Up from Body returns straight to All, mirroring how NavDown
            // skips the System level.
            if (_layout.Systems.Count <= 1)
            {
                ResetNavToAll();
                return;
            }
            _navLevel = NavLevel.System;
            _navBodyIdx = -1;
            _navChildIdx = -1;
            SyncNavSelection(refreshUi: true);
            return;
        }
        if (_navLevel == NavLevel.System) ResetNavToAll();
    }

    /// <summary>
    /// Makes the nav indices consistent with the current layout, falling back one level whenever a
    /// level's list is empty or its index is out of range.
    /// </summary>
    private void ClampNavState()
    {
        if (!HasSystemNav)
        {
            _navLevel = NavLevel.All;
            _navSystemIdx = -1;
            _navBodyIdx = -1;
            _navChildIdx = -1;
            return;
        }
        if (_navLevel == NavLevel.All)
        {
            _navSystemIdx = -1;
            _navBodyIdx = -1;
            _navChildIdx = -1;
            return;
        }
        if (_navSystemIdx < 0 || _navSystemIdx >= _layout.Systems.Count)
        {
            _navLevel = NavLevel.All;
            _navSystemIdx = -1;
            _navBodyIdx = -1;
            _navChildIdx = -1;
            return;
        }
        var sys = _layout.Systems[_navSystemIdx];
        if (_navLevel >= NavLevel.Body)
        {
            if (sys.Bodies.Count == 0)
            {
                _navLevel = NavLevel.System;
                _navBodyIdx = -1;
                _navChildIdx = -1;
                return;
            }
            // At Body and Moon level the indices are clamped into range: _navBodyIdx 5 with 3
            // bodies becomes 2, and -1 becomes 0.
            _navBodyIdx = Mathf.Clamp(_navBodyIdx, 0, sys.Bodies.Count - 1);
        }
        if (_navLevel == NavLevel.Moon)
        {
            var body = sys.Bodies[_navBodyIdx];
            if (!body.HasChildren)
            {
                _navLevel = NavLevel.Body;
                _navChildIdx = -1;
                return;
            }
            _navChildIdx = Mathf.Clamp(_navChildIdx, 0, body.ChildMoons.Count - 1);
        }
    }

    /// <summary>
    /// Converts nav indices into focus; at All and System level both the focused body and the
    /// focused moon stay cleared.
    /// </summary>
    private void SyncNavSelection(bool refreshUi = true)
    {
        _arrowFocusLevelId = -1;
        _focusedBodyIdx = -1;
        if (HasSystemNav)
        {
            if (_navLevel == NavLevel.Body)
            {
                var body = ActiveNavBody;
                if (body != null)
                {
                    // A body with a valid BodyIdx focuses a drawn body. Otherwise, a valid MoonIdx
                    // focuses that moon via its LevelId in _moons.
                    if (body.BodyIdx >= 0 && body.BodyIdx < _layout.Bodies.Count)
                        _focusedBodyIdx = body.BodyIdx;
                    else if (body.MoonIdx >= 0 && body.MoonIdx < _moons.Count)
                        _arrowFocusLevelId = _moons[body.MoonIdx].LevelId;
                }
            }
            else if (_navLevel == NavLevel.Moon)
            {
                var body = ActiveNavBody;
                if (body != null && _navChildIdx >= 0 && _navChildIdx < body.ChildMoons.Count)
                {
                    // ChildMoons holds indices into _moons, and each is range-checked before its
                    // LevelId becomes the arrow focus.
                    int moonIdx = body.ChildMoons[_navChildIdx];
                    if (moonIdx >= 0 && moonIdx < _moons.Count)
                        _arrowFocusLevelId = _moons[moonIdx].LevelId;
                }
            }
        }
        // Page sets are refreshed on every call. The header, tabs and closeup box are refreshed
        // only when refreshUi is true; ShowMapInternal passes false and refreshes them itself
        // afterwards.
        RefreshPageSets();
        if (refreshUi)
        {
            RefreshHeaderAndTabs();
            RefreshCloseupBox();
        }
    }
}

/// <summary>What the overlay shows for a moon: None is the map itself, any other value the briefing.</summary>
internal enum MoonBriefingKind { None, RouteConfirm, Confirmed, Info }
