/*
 * Refreshes the terminal star map's text and widgets from shared state: `_allMoons`, `_moons`, the
 * page ids, the typed and arrow focus, the navigation level and `_accent`. `UpdateHintBar` picks a
 * key hint for the current navigation state. `RefreshSideList` builds a full list of side entries
 * in one of three modes (active system, all systems, or paged clusters), then shows only a window
 * of it, centred on the focused entry, with overflow rows above and below. `GetDockedSellingMoons`
 * ranks the unlocked selling moons, and `RefreshGordionDock` puts them into the dock card and
 * corner badge. `ApplyThemeColors` recolours frames, rules and labels from `_accent`, and the side
 * list reads `_accent` again each time rows are bound.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZenlaVex;

internal sealed partial class StarMapUi
{

    /// <summary>
    /// Chooses exactly one hint string. With system navigation the text depends on `_navLevel`;
    /// otherwise it depends on arrow focus and how many sector pages exist.
    /// </summary>
    private void UpdateHintBar()
    {
        // Nothing is computed until the hint label widget exists.
        if (_hintText == null) return;

        if (HasSystemNav)
        {
            if (_navLevel == NavLevel.All)
                _hintText.text = "←/→ systems | ↓ enter | type moon + Enter | moons text";
            else if (_navLevel == NavLevel.System)
                _hintText.text = "←/→ systems | ↓ focus planet | ↑ back | type moon";
            else if (_navLevel == NavLevel.Body)
            {
                var body = ActiveNavBody;
                // A body with `BodyIdx` at zero or above and child moons offers moon browsing. A
                // multi-site body with children gets the sites hint only when this first test
                // fails, for example when its `BodyIdx` is below zero.
                if (body != null && body.BodyIdx >= 0 && body.HasChildren)
                    _hintText.text = "←/→ planets | ↓/Enter moons | ↑ back | type moon";
                else if (body != null && body.IsMultiSite && body.HasChildren)
                    _hintText.text = "←/→ planets | ↓ sites | Enter route | ↑ back";
                else
                    _hintText.text = "←/→ planets | Enter route | ↑ back | type moon";
            }
            else
                _hintText.text = "←/→ moons | Enter route | ↑ back | type moon";
            // Returning here stops the paged-mode hints below from overwriting the
            // system-navigation hint.
            return;
        }

        // Arrow focus on a level (id zero or above) takes priority over the sector hint. The
        // sector hint appears only when there is more than one page.
        if (_arrowFocusLevelId >= 0)
            _hintText.text = "↑/↓ browse | Enter route | Backspace back | ←/→ sectors";
        else if (_pages.Count > 1)
            _hintText.text = "←/→ sectors | ↑/↓ browse | type moon + Enter | moons text";
        else
            _hintText.text = "↑/↓ browse | type moon + Enter | starmap off | moons text";
    }

    /// <summary>
    /// Rebuilds the visible side rows. All entries are built first, and only then is a window of
    /// them bound to the fixed pool in `_sideRows`, so the row count never changes here.
    /// </summary>
    private void RefreshSideList()
    {
        // Hidden lists, or lists with no row widgets, are left untouched.
        if (_sideListObj == null || !_sideListObj.activeSelf || _sideRows.Count == 0) return;

        // The count leaves out company moons and is used only by the "MOONS (n)" headers of the
        // two non-system-specific modes.
        int totalMoons = 0;
        foreach (var moon in _allMoons)
            if (!moon.IsCompany) totalMoons++;

        var pageIds = _pageLevelIds;
        // A typed focus wins when its index is valid. Otherwise the arrow-focused level id is
        // used, and entries are matched against it by `LevelId`.
        int focusId = _typedFocusIdx >= 0 && _typedFocusIdx < _moons.Count
            ? _moons[_typedFocusIdx].LevelId : _arrowFocusLevelId;

        var ctx = default(MoonRowContext);
        ctx.hideLocked = StarMap.MaskLockedNames;
        ctx.showWeather = StarMap.ShowWeatherIcons?.Value != false;
        // Focused body labels use the accent colour blended 25% toward white.
        ctx.accentHex = ColorUtility.ToHtmlStringRGB(Color.Lerp(_accent, Color.white, 0.25f));

        var entries = new List<SideEntry>();
        int focusEntryIndex = -1;
        // Only paged mode sets this value, to the first entry on the current page. With no focus,
        // the window then centres there instead of at the top.
        int listScrollFallback = -1;

        // Active-system mode lists every body of the chosen system, each with its moons nested
        // under it.
        if (HasSystemNav && ActiveSystem is { } activeSystem)
        {
            var sys = activeSystem;
            if (_sideListHeader != null)
                _sideListHeader.text = $"{ShortenTabLabel(sys.Name)} ({sys.AllMoons.Count})";

            for (int b = 0; b < sys.Bodies.Count; b++)
            {
                var body = sys.Bodies[b];
                if (body.BodyIdx >= 0)
                {
                    // A body counts as focused only at Body level and only while no moon is typed.
                    // A focused body is not flagged as a header, so `BindSideRow` gives it the
                    // highlight background and the larger moon font.
                    bool bodyFocused = _navLevel == NavLevel.Body && b == _navBodyIdx && _typedFocusIdx < 0;
                    if (bodyFocused)
                        focusEntryIndex = entries.Count;
                    string bodyHex = ColorUtility.ToHtmlStringRGB(body.Color);

                    string bodyLabel = body.Label.ToUpperInvariant();
                    string bodyMarker = bodyFocused ? "»◉ " : "◉ ";
                    entries.Add(new SideEntry
                    {
                        IsHeader = !bodyFocused,
                        IsFocused = bodyFocused,
                        Text = bodyFocused
                            ? $"<color=#{ctx.accentHex}><b>{bodyMarker}{bodyLabel} ({body.ChildMoons.Count})</b></color>"
                            : $"<color=#{bodyHex}><b>{bodyMarker}{bodyLabel} ({body.ChildMoons.Count})</b></color>",
                    });

                    for (int ci = 0; ci < body.ChildMoons.Count; ci++)
                    {
                        int childIndex = body.ChildMoons[ci];
                        // Child indices outside `_moons` are skipped without an entry.
                        if (childIndex < 0 || childIndex >= _moons.Count) continue;
                        var moon = _moons[childIndex];
                        bool childFocused = moon.LevelId == focusId;
                        if (childFocused)
                            focusEntryIndex = entries.Count;
                        // A moon is nested when `SameBodyHost` gives it a host index of zero or
                        // above. Nested moons get a deeper prefix and an arrow marker (with a »
                        // when focused).
                        bool nested = _layout.SameBodyHost != null
                                      && childIndex < _layout.SameBodyHost.Length
                                      && _layout.SameBodyHost[childIndex] >= 0;
                        entries.Add(BuildMoonEntry(moon, childFocused, indent: true,
                            prefix: nested ? "  " : " ",
                            marker: nested ? (childFocused ? "»↳" : "↳") : null,
                            ref ctx));
                    }
                }
                else if (body.IsMultiSite && body.ChildMoons.Count > 1)
                {
                    // A multi-site body with more than one site lists its first site with a ◆
                    // marker and the rest as ↳ beneath it. A multi-site body with a single site
                    // falls through to the single-moon branch.
                    for (int ci = 0; ci < body.ChildMoons.Count; ci++)
                    {
                        int childIndex = body.ChildMoons[ci];
                        if (childIndex < 0 || childIndex >= _moons.Count) continue;
                        var moon = _moons[childIndex];
                        bool childFocused = moon.LevelId == focusId;
                        if (childFocused)
                            focusEntryIndex = entries.Count;
                        if (ci == 0)
                            entries.Add(BuildMoonEntry(moon, childFocused, indent: true, prefix: "",
                                marker: childFocused ? "»◆" : "◆", ref ctx));
                        else
                            entries.Add(BuildMoonEntry(moon, childFocused, indent: true, prefix: " ",
                                marker: childFocused ? "»↳" : "↳", ref ctx));
                    }
                }
                else if (body.MoonIdx >= 0 && body.MoonIdx < _moons.Count)
                {
                    // A body with no children and a valid `MoonIdx` becomes a single unmarked moon
                    // row.
                    var moon = _moons[body.MoonIdx];
                    bool moonFocused = moon.LevelId == focusId;
                    if (moonFocused)
                        focusEntryIndex = entries.Count;
                    entries.Add(BuildMoonEntry(moon, moonFocused, indent: true, prefix: "", marker: null, ref ctx));
                }
            }
        }
        else if (HasSystemNav)
        {
            // System navigation without an active system lists every system in turn, each under
            // its own coloured header.
            if (_sideListHeader != null)
                _sideListHeader.text = $"MOONS ({totalMoons})";

            // A moon referenced by several bodies or systems is listed once, at its first
            // occurrence. Company moons are added to this set before they are skipped, so they are
            // never listed.
            var emittedMoons = new HashSet<int>();
            for (int s = 0; s < _layout.Systems.Count; s++)
            {
                var sys = _layout.Systems[s];
                // Systems with no moons get no header at all.
                if (sys.AllMoons.Count == 0) continue;

                string sysHex = ColorUtility.ToHtmlStringRGB(sys.Color);
                entries.Add(new SideEntry
                {
                    IsHeader = true,
                    Text = $"<color=#{sysHex}><b>{ShortenTabLabel(sys.Name)} ({sys.AllMoons.Count})</b></color>",
                });

                for (int b = 0; b < sys.Bodies.Count; b++)
                {
                    var body = sys.Bodies[b];
                    if (body.HasChildren)
                    {
                        for (int ci = 0; ci < body.ChildMoons.Count; ci++)
                        {
                            int childIndex = body.ChildMoons[ci];
                            if (childIndex < 0 || childIndex >= _moons.Count) continue;
                            if (!emittedMoons.Add(childIndex)) continue;
                            var moon = _moons[childIndex];
                            if (moon.IsCompany) continue;
                            bool childFocused = moon.LevelId == focusId;
                            if (childFocused)
                                focusEntryIndex = entries.Count;
                            bool nested = _layout.SameBodyHost != null
                                          && childIndex < _layout.SameBodyHost.Length
                                          && _layout.SameBodyHost[childIndex] >= 0;
                            entries.Add(BuildMoonEntry(moon, childFocused, indent: true,
                                prefix: nested ? " " : "",
                                marker: nested ? (childFocused ? "»↳" : "↳") : null,
                                ref ctx));
                        }
                    }
                    else if (body.MoonIdx >= 0 && body.MoonIdx < _moons.Count)
                    {
                        if (!emittedMoons.Add(body.MoonIdx)) continue;
                        var moon = _moons[body.MoonIdx];
                        if (moon.IsCompany) continue;
                        bool moonFocused = moon.LevelId == focusId;
                        if (moonFocused)
                            focusEntryIndex = entries.Count;
                        entries.Add(BuildMoonEntry(moon, moonFocused, indent: true, prefix: "", marker: null, ref ctx));
                    }
                }
            }
        }
        else
        {
            if (_sideListHeader != null)
                _sideListHeader.text = $"MOONS ({totalMoons})";

            // In paged mode a header is inserted whenever `ClusterGroup` differs from the previous
            // kept moon. A group that appears in two separate runs of `_allMoons` therefore gets
            // two headers.
            int lastGroup = int.MinValue;
            bool showAll = IsCurrentPageAll;
            for (int i = 0; i < _allMoons.Count; i++)
            {
                var moon = _allMoons[i];
                if (moon.IsCompany) continue;
                // Off the "All" page, only moons whose ids are on the current page are listed.
                if (!showAll && !pageIds.Contains(moon.LevelId)) continue;

                if (moon.ClusterGroup != lastGroup)
                {
                    lastGroup = moon.ClusterGroup;
                    string tierHex = ColorUtility.ToHtmlStringRGB(moon.TierColor);
                    string shortLabel = ShortenTabLabel(moon.ClusterLabel);
                    entries.Add(new SideEntry { IsHeader = true, Text = $"<color=#{tierHex}><b>{shortLabel}</b></color>" });
                }

                bool focused = moon.LevelId == focusId;
                bool inPage = pageIds.Contains(moon.LevelId);
                if (focused)
                    focusEntryIndex = entries.Count;
                else if (inPage && listScrollFallback < 0)
                    listScrollFallback = entries.Count;
                // `inPage` is passed as `indent`, which picks the bright colour, so on the "All"
                // page only the moons of the current sector stand out.
                entries.Add(BuildMoonEntry(moon, focused, inPage, prefix: "", marker: null, ref ctx));
            }
        }

        int visible = _sideRows.Count;
        int totalEntries = entries.Count;
        int firstShown = 0;
        // The window start centres the focus entry, or the fallback entry, or zero, and is clamped
        // so it never runs past the end, where the top marker still takes a row. Example: 30
        // entries, 10 rows, focus at 20 gives 20 − 5 = 15, which lies within [0, 21].
        if (totalEntries > visible)
            firstShown = Mathf.Clamp((focusEntryIndex >= 0 ? focusEntryIndex : listScrollFallback >= 0 ? listScrollFallback : 0) - visible / 2,
                0, totalEntries - visible + 1);

        bool showsAbove = firstShown > 0;
        // Overflow markers take up content slots. Continuing the example: firstShown is 15, so a
        // top marker is needed and 9 slots remain. 15 + 9 = 24 < 30, so a bottom marker is needed
        // too, leaving 8 slots and a contentEnd of 23.
        int contentSlots = visible - (showsAbove ? 1 : 0);
        bool showsBelow = firstShown + contentSlots < totalEntries;
        if (showsBelow) contentSlots--;
        int contentEnd = Math.Min(totalEntries, firstShown + contentSlots);

        int row = 0;
        // This gives "▲ +15 more", then entries 15 to 22, then "▼ +7 more", which fills exactly 10
        // rows.
        if (showsAbove && row < visible)
            BindSideRow(_sideRows[row++], new SideEntry { IsOverflow = true, Text = $"<color=#688872>▲ +{firstShown} more</color>" });

        for (int i = firstShown; i < contentEnd && row < visible; i++)
            BindSideRow(_sideRows[row++], entries[i]);

        if (showsBelow && row < visible)
            BindSideRow(_sideRows[row++], new SideEntry
            {
                IsOverflow = true,
                Text = $"<color=#688872>▼ +{totalEntries - contentEnd} more</color>",
            });

        // Rows left over when there are fewer entries than rows are hidden rather than cleared.
        while (row < visible)
            _sideRows[row++].Root.SetActive(false);
    }

    /// <summary>
    /// Copies one entry into a pooled row widget. Every property is set on every call, because rows
    /// are reused across refreshes.
    /// </summary>
    private void BindSideRow(SideRowWidget row, SideEntry data)
    {
        row.Root.SetActive(true);
        // Only focused entries show the translucent accent background (alpha 0.16).
        row.BgImage.enabled = data.IsFocused;
        if (data.IsFocused)
            row.BgImage.color = new Color(_accent.r, _accent.g, _accent.b, 0.16f);
        // Headers get a maximum size of 7.4 and a minimum of 6.0. Overflow rows get a maximum of
        // 6.8, moons 8.2, and both of these a minimum of 6.4. The size starts at the maximum.
        row.LabelText.fontSizeMax = data.IsHeader ? 7.4f : (data.IsOverflow ? 6.8f : 8.2f);
        row.LabelText.fontSizeMin = data.IsHeader ? 6.0f : 6.4f;
        row.LabelText.fontSize = row.LabelText.fontSizeMax;
        row.LabelText.text = data.Text;

        bool hasIcon = data.WeatherSprite != null;
        row.WeatherIcon.enabled = hasIcon;
        if (hasIcon)
        {
            row.WeatherIcon.sprite = data.WeatherSprite;
            row.WeatherIcon.color = data.WeatherColor;
            // When a weather icon is shown, the label's right edge is pulled in by 14 units to
            // leave room for it; without one, the inset is 2.
            row.LabelRect.offsetMax = new Vector2(-14f, 0f);
        }
        else
        {
            row.LabelRect.offsetMax = new Vector2(-2f, 0f);
        }
    }

    // ---- Dockable Gordion buy/sell panel --------------------------------

    /// <summary>All unlocked selling moons: the company moon first, Galetry
    /// next, then the rest by short name.</summary>
    private List<StarMapMoon> GetDockedSellingMoons()
    {
        // Only selling moons that are not locked are kept.
        var result = new List<StarMapMoon>();
        for (int i = 0; i < _allMoons.Count; i++)
        {
            StarMapMoon moon = _allMoons[i];
            if (moon.IsSellingMoon && !moon.IsLocked) result.Add(moon);
        }
        // Company moon, Galetry, then the rest by short name.
        result.Sort((a, b) =>
        {
            // Rank 0 is the company moon, 1 is Galetry, 2 is everything else. Moons of equal rank
            // are ordered by short name, ignoring case.
            int rankA = a.IsCompany ? 0 : a.IsGaletry ? 1 : 2;
            int rankB = b.IsCompany ? 0 : b.IsGaletry ? 1 : 2;
            if (rankA != rankB) return rankA.CompareTo(rankB);
            return string.Compare(a.ShortName, b.ShortName, StringComparison.OrdinalIgnoreCase);
        });
        return result;
    }

    private void RefreshGordionDock()
    {
        // The first ranked seller fills the main card, and a second one, if present, fills its own
        // row.
        var sellers = GetDockedSellingMoons();
        bool hasSeller = sellers.Count > 0;
        StarMapMoon primary = hasSeller ? sellers[0] : null;
        bool hasDual = sellers.Count >= 2;

        if (_gordionDockObj != null)
        {
            _gordionDockObj.SetActive(hasSeller);

            // Layout: dual = taller card, single = compact card; side rows sit above it.
            float cardHeight = hasDual ? 52f : 29f;
            // The card is 52 units tall with two sellers and 29 with one. The side rows' bottom
            // edge is raised to one unit above the card, or sits at 3 when there is no seller.
            if (_gordionDockRect != null)
                _gordionDockRect.offsetMax = new Vector2(-1f, cardHeight);
            if (_sideRowsRect != null)
                _sideRowsRect.offsetMin = new Vector2(3f, hasSeller ? cardHeight + 1f : 3f);

            if (hasSeller)
            {
                if (_gordionDockIcon != null)
                    _gordionDockIcon.sprite = StarMapArt.GetPlanetSprite(primary);

                // "► " marks the moon the ship is currently at.
                string current = primary.IsCurrent ? "► " : "";
                if (_gordionDockTitle != null)
                    _gordionDockTitle.text = current + primary.FullName.ToUpperInvariant();
                if (_gordionDockSub != null)
                    _gordionDockSub.text = primary.SellingNote ?? "BUYS SCRAP";
            }

            if (_sell2RowObj != null)
            {
                _sell2RowObj.SetActive(hasDual);
                if (hasDual)
                {
                    var second = sellers[1];
                    if (_sell2Icon != null)
                        _sell2Icon.sprite = StarMapArt.GetPlanetSprite(second);
                    string current = second.IsCurrent ? "► " : "";
                    // Sellers beyond the second are counted on the second row's title, so four
                    // sellers add " +2".
                    string moreNote = sellers.Count > 2 ? $" +{sellers.Count - 2}" : "";
                    if (_sell2Title != null)
                        _sell2Title.text = current + second.FullName.ToUpperInvariant() + moreNote;
                    if (_sell2Sub != null)
                        _sell2Sub.text = second.SellingNote ?? "BUYS SCRAP";
                }
            }
        }

        // The corner badge shows the primary seller's short name, plus the second seller's name
        // when there is one, over its selling note.
        if (_gordionCornerObj != null && hasSeller)
        {
            if (_gordionCornerIcon != null)
                _gordionCornerIcon.sprite = StarMapArt.GetPlanetSprite(primary);
            string current = primary.IsCurrent ? "► " : "";
            string secondNote = hasDual ? " + " + sellers[1].ShortName.ToUpperInvariant() : "";
            if (_gordionCornerText != null)
                _gordionCornerText.text = "<b>" + current + primary.ShortName.ToUpperInvariant() + secondNote
                    + "</b>\n<color=#7DFF9E>" + (primary.SellingNote ?? "BUYS SCRAP") + "</color>";
        }
    }

    // ---- Themeable widget passes ----

    private void ApplyThemeColors()
    {
        // Derives alpha and brightness variants of `_accent`, so each frame, rule and border keeps
        // its own strength in any theme.
        var accentFrame     = new Color(_accent.r, _accent.g, _accent.b, 0.72f);
        var accentBright    = Color.Lerp(_accent, Color.white, 0.25f);
        var accentRuleFaint = new Color(_accent.r, _accent.g, _accent.b, 0.42f);
        var accentRuleDim   = new Color(_accent.r, _accent.g, _accent.b, 0.26f);
        var accentRuleSide  = new Color(_accent.r, _accent.g, _accent.b, 0.36f);

        if (_frameBorder != null) _frameBorder.color = accentFrame;
        if (_frameFill != null)   _frameFill.color   = _bgDark;
        if (_topRule != null)     _topRule.color     = accentRuleFaint;
        if (_tabRule != null)     _tabRule.color     = accentRuleDim;
        if (_sideListRule != null) _sideListRule.color = accentRuleSide;
        if (_gordionDockRule != null) _gordionDockRule.color = new Color(_accent.r, _accent.g, _accent.b, 0.34f);
        if (_gordionCornerBorder != null) _gordionCornerBorder.color = new Color(_accent.r, _accent.g, _accent.b, 0.52f);
        if (_sideListHeader != null) _sideListHeader.color = _accent;
        if (_botRule != null)     _botRule.color     = accentRuleFaint;
        if (_headerLeftText != null) _headerLeftText.color = _accent;
        if (_promptText != null)     _promptText.color     = _accent;
        if (_closeupBorder != null)  _closeupBorder.color  = _accent;
        if (_briefingDivider != null) _briefingDivider.color = accentRuleFaint;
        if (_briefingShowcaseBorder != null)
            _briefingShowcaseBorder.color = new Color(_accent.r, _accent.g, _accent.b, 0.5f);
        foreach (var c in _cornerBrackets)
            if (c != null) c.color = accentBright;
        // The scanline overlay is shown only when the `CrtEffects` setting exists and is on.
        if (_scanlineImg != null)
            _scanlineImg.gameObject.SetActive(StarMap.CrtEffects != null && StarMap.CrtEffects.Value);
    }
}
