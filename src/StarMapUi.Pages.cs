/*
 * Builds the star map's tab pages from the moon catalog and fills the briefing card for one moon.
 * It also layers the map over the terminal screen and hides or restores the terminal's own text.
 * RebuildCatalogAndPages refreshes _allMoons and rebuilds _pages, keeping the active tab when
 * asked. MapSignature condenses everything shown into one string so that two calls can be compared
 * to detect a change. BringToFront and HideInternal are the show and hide paths; they call the
 * paired HideTerminalTextAndScrollbar and RestoreTerminalTextAndScrollbar, which share the cached
 * _scrollViewGroup and _hiddenScrollbarObj. ReadTerminalTheme sets _accent and _bgDark, which the
 * pages and the card later use for colour.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZenlaVex;

/// <summary>Full-bleed courier star-map screen embedded inside the terminal screen.</summary>
internal sealed partial class StarMapUi : MonoBehaviour
{
    /// <summary>
    /// Cheap map content fingerprint covering credits, viewport size, layout settings,
    /// discovery state and every moon's routing, weather and bonus data.
    /// </summary>
    private string MapSignature()
    {
        // The result is only meant for equality checks. The header comes out as credits, width x
        // height, settings version and discovery part, e.g. "300|800x600|2|" followed by the
        // discovery text and a trailing bar.
        var sb = new StringBuilder();
        sb.Append(_terminal != null ? _terminal.groupCredits : 0).Append('|')
          .Append(_viewportRect != null ? Mathf.RoundToInt(_viewportRect.rect.width) : 0).Append('x')
          .Append(_viewportRect != null ? Mathf.RoundToInt(_viewportRect.rect.height) : 0).Append('|')
          .Append(_settingsVersion).Append('|')
          .Append(StarMapDiscovery.SignaturePart).Append('|');
        // Moons are appended in catalog order, so a reordered catalog also yields a different
        // signature; each moon's entry ends with ';'.
        foreach (var m in _allMoons)
        {
            sb.Append(m.LevelId).Append(':').Append(m.ShortName)
              .Append(m.Tier).Append(m.ClusterGroup)
              .Append(m.IsLocked ? 'L' : 'o').Append(m.IsCurrent ? 'C' : 'n')
              .Append(m.Price).Append(',').Append(m.WeatherName).Append(',')
              .Append(m.ScrapValueMult).Append(',').Append(m.ScrapAmountMult).Append(',')
              .Append(m.CardScrapBonusPct).Append(',').Append(m.FuelDiscountPct).Append(';');
        }
        return sb.ToString();
    }

    // Bumped whenever a map layout setting changes; folded into MapSignature so the
    // signature differs even when the catalog itself is unchanged.
    internal static void MarkLayoutChanged() => _settingsVersion++;

    /// <summary>
    /// The ALL page always comes first, followed by one or more pages per group in ascending key
    /// order. When preservePage is true, the tab the player had open is kept by matching its label.
    /// </summary>
    private void RebuildCatalogAndPages(bool preservePage)
    {
        _allMoons = StarMapCatalog.BuildCatalog(_terminal);
        // Bodies are resolved from the freshly built moon list, so this must follow BuildCatalog.
        _availableBodies = StarMapCatalog.ResolveBodies(_allMoons);

        // Track orbit before the preserved-page lookup.
        if (StartOfRound.Instance?.currentLevel != null)
            _lastOrbitLevelId = StartOfRound.Instance.currentLevel.levelID;

        // On a preserving refresh, remember the active page by ShortLabel — rebuilding
        // resets _activePageIdx to 0. Captured before the Clear() below, by value only.
        string prevKey = preservePage
            && _activePageIdx >= 0 && _activePageIdx < _pages.Count
            ? _pages[_activePageIdx].ShortLabel
            : null;

        // prevKey has already copied the label, so clearing here cannot lose it.
        _pages.Clear();

        // Find returns the first company entry or null; the company is kept out of every group tab
        // and can only appear on ALL.
        var company     = _allMoons.Find(m => m.IsCompany);
        var realMoons   = new List<StarMapMoon>();
        foreach (var m in _allMoons)
            if (!m.IsCompany) realMoons.Add(m);

        // Progression mods (LethalProgression) put everything past the first tier behind
        // its "tier N" keywords — grouping by cluster name then scatters gated moons into
        // one tab per cluster and leaves most tabs empty. Switch to per-tier tabs.
        bool tieredPages = StarMapCatalog.HasTierProgression
                           && StarMap.EffectiveGrouping == StarMapGrouping.Auto;

        // SortedDictionary orders tabs by ascending key: tiers 0, 1 and 2 become OPEN, T1 and T2
        // in that order.
        var groups = new SortedDictionary<int, List<StarMapMoon>>();
        foreach (var m in realMoons)
        {
            // The key is the tier in tiered mode and the cluster group number otherwise.
            int key = tieredPages ? m.Tier : m.ClusterGroup;
            if (!groups.TryGetValue(key, out var list))
            {
                list = new List<StarMapMoon>();
                groups[key] = list;
            }
            list.Add(m);
        }

        // ALL is the first page in both modes.
        var allPage = new SectorPage
        {
            ShortLabel = "ALL",
            FullLabel  = $"ALL SECTORS ({realMoons.Count})",
            CommandKey = "all",
            Color      = _accent,
            IsAllPage  = true
        };

        // A null Gordion setting counts as shown; only an explicit Hidden value leaves the company
        // off ALL.
        if (company != null && (StarMap.Gordion == null || StarMap.Gordion.Value != StarMapGordion.Hidden))
            allPage.Moons.Add(company);

        // ALL is never split into several pages. Its count label uses realMoons, so the company is
        // not counted.
        allPage.Moons.AddRange(realMoons);

        _pages.Add(allPage);

        foreach (var kv in groups)
        {
            var list = kv.Value;
            if (list.Count == 0) continue;
            // The first moon of each group supplies the tab label, the full label and the colour
            // for every page of that group.
            var rep = list[0];

            string label, cmd;
            if (tieredPages)
            {
                // A tier of zero or below becomes the OPEN tab; tier 3 becomes "T3" with command
                // "t3".
                label = rep.Tier <= 0 ? "OPEN" : $"T{rep.Tier}";
                cmd   = rep.Tier <= 0 ? "open" : $"t{rep.Tier}";
            }
            else
            {
                label = ShortenTabLabel(rep.ClusterLabel);
                // When a group is split across pages, every page of it shares this same
                // CommandKey.
                cmd   = label.ToLowerInvariant();
            }

            // Split big groups into several pages of at most MaxMoonsPerSectorPage moons.
            int pageCount = Mathf.CeilToInt(list.Count / (float)MaxMoonsPerSectorPage);
            // For example, 13 moons with a limit of 6 give pageCount 3. The pages then get start 0
            // and count 6, start 6 and count 6, and start 12 and count 1, because Math.Min caps
            // the last page.
            for (int page = 0; page < pageCount; page++)
            {
                int start = page * MaxMoonsPerSectorPage;
                int count = Math.Min(MaxMoonsPerSectorPage, list.Count - start);

                // The "n/m" suffix appears only when a group is split, e.g. "T2 2/3". A single
                // page keeps the bare label.
                string pageShort = pageCount > 1 ? $"{label} {page + 1}/{pageCount}" : label;
                string pageFull  = pageCount > 1
                    ? $"{rep.ClusterLabel} ({page + 1}/{pageCount})"
                    : rep.ClusterLabel;

                var bucket = new SectorPage
                {
                    ShortLabel = pageShort,
                    FullLabel  = pageFull,
                    CommandKey = cmd,
                    Color      = rep.TierColor,
                    IsAllPage  = false
                };
                bucket.Moons.AddRange(list.GetRange(start, count));
                _pages.Add(bucket);
            }
        }

        // Restore the page the player was on, matched by ShortLabel so it still works when
        // the page count changed.
        _activePageIdx = 0;
        if (!string.IsNullOrEmpty(prevKey))
        {
            // The match ignores case. If the page split changed and a label such as "T2 2/3" no
            // longer exists, the index stays 0 and the ALL page is shown.
            int found = _pages.FindIndex(p => string.Equals(p.ShortLabel, prevKey, StringComparison.OrdinalIgnoreCase));
            if (found >= 0) _activePageIdx = found;
        }
    }

    /// <summary>
    /// An empty or whitespace label gives "SECTOR". Two prefixes are mapped to fixed words, a "GAS
    /// GIANT:" prefix is stripped, and the result is cut at '·' and capped at 11 characters. For
    /// example, "ALPHA REACH · 3" becomes "ALPHA REACH".
    /// </summary>
    private static string ShortenTabLabel(string clusterLabel)
    {
        if (string.IsNullOrWhiteSpace(clusterLabel)) return "SECTOR";

        var s = clusterLabel.Trim();
        // Substring(10) removes exactly the ten characters of "GAS GIANT:", so "GAS GIANT: OUTER"
        // becomes "OUTER".
        if (s.StartsWith("GAS GIANT:", StringComparison.OrdinalIgnoreCase))
            s = s.Substring(10).Trim();
        else if (s.StartsWith("WHITE DWARF", StringComparison.OrdinalIgnoreCase))
            s = "FROZEN";
        else if (s.StartsWith("ROGUE", StringComparison.OrdinalIgnoreCase))
            s = "EMBRION";

        // Trim to fit the tab — enough to tell sectors apart, nothing more.
        s = s.Split('·')[0].Trim();
        // Trim runs again because an 11-character cut can end on a space.
        if (s.Length > 11) s = s.Substring(0, 11).Trim();

        return s;
    }

    /// <summary>
    /// The briefing UI fields must already exist, since they are dereferenced with '!'. The kind
    /// selects the title, the status wording, the cost wording, the footer and the hint. All text
    /// uses TextMeshPro rich-text colour tags.
    /// </summary>
    private void PopulateBriefingPanel(StarMapMoon m, MoonBriefingKind kind)
    {
        string accentHex = ColorUtility.ToHtmlStringRGB(_accent);
        string tierHex   = ColorUtility.ToHtmlStringRGB(m.TierColor);

        string kindTitle = kind == MoonBriefingKind.Confirmed     ? "AUTOPILOT ENGAGED"
                         : kind == MoonBriefingKind.RouteConfirm  ? "ROUTE BRIEFING"
                         : "MOON DOSSIER";

        _headerLeftText!.text = $"{kindTitle}  ·  {m.FullName.ToUpperInvariant()}";
        _legendText!.text      = $"<color=#{tierHex}>[{m.TierLabel} · RISK {m.RiskGrade}]</color>";
        _briefingNameText!.text = m.FullName.ToUpperInvariant();

        int credits   = _terminal != null ? _terminal.groupCredits : 0;
        // With no StartOfRound instance the ship counts as in ship phase, so routing is not
        // blocked as "landed".
        bool onGround = StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase;
        bool canAfford = credits >= m.Price;

        string statusTxt;
        Color statusBg;
        // Status checks run in priority order: confirmed, then current orbit, locked, landed,
        // short on credits, and finally ready. With 200 credits and a price of 550, the status
        // reads "SHORT $350".
        if (kind == MoonBriefingKind.Confirmed)
        {
            statusTxt = "ROUTING CONFIRMED";
            statusBg  = new Color(0.10f, 0.45f, 0.22f, 0.96f);
        }
        else if (m.IsCurrent)
        {
            statusTxt = "CURRENT ORBIT";
            statusBg  = new Color(0.12f, 0.34f, 0.20f, 0.96f);
        }
        else if (m.IsLocked)
        {
            statusTxt = "ROUTE LOCKED";
            statusBg  = new Color(0.42f, 0.12f, 0.12f, 0.96f);
        }
        else if (!onGround)
        {
            statusTxt = "SHIP LANDED";
            statusBg  = new Color(0.38f, 0.26f, 0.08f, 0.96f);
        }
        else if (!canAfford)
        {
            statusTxt = $"SHORT ${m.Price - credits:N0}";
            statusBg  = new Color(0.45f, 0.12f, 0.12f, 0.96f);
        }
        else
        {
            statusTxt = kind == MoonBriefingKind.RouteConfirm ? "AWAITING CONFIRM" : "READY TO ROUTE";
            // The ready background is the accent colour dimmed to 32% on each channel.
            statusBg  = new Color(_accent.r * 0.32f, _accent.g * 0.32f, _accent.b * 0.32f, 0.96f);
        }

        _briefingStatusText!.text = statusTxt;
        _briefingStatusBg!.color  = statusBg;

        // Row labels use the accent colour blended 35% toward white.
        string labelHex = ColorUtility.ToHtmlStringRGB(Color.Lerp(_accent, Color.white, 0.35f));
        var body = new StringBuilder();

        // Locked moons show only the status and unlock rows; cost, weather, loot and description
        // are left out.
        if (m.IsLocked)
        {
            body.AppendLine($"<color=#{labelHex}>STATUS</color>      <color=#FF7878>LOCKED ({m.TierLabel})</color>");
            body.AppendLine($"<color=#{labelHex}>UNLOCK</color>      Meet a quota & pick its reward card.");
        }
        else
        {
            // The discount tag appears only when the percentage is positive and the original price
            // is really higher than the current price.
            string discountTag = m.FuelDiscountPct > 0 && m.OriginalPrice > m.Price
                ? $"  <color=#64FF98>(-{m.FuelDiscountPct}% CARD · WAS ${m.OriginalPrice:N0})</color>"
                : "";
            string costLine;
            // With 1000 credits and a price of 300, the line shows "$300 (AFTER: $700)". With 200
            // credits, it shows "$300 (HAVE $200)" in red.
            if (m.Price <= 0)
                costLine = $"<color=#7DFF9E>FREE ($0)</color>{discountTag}";
            else if (kind == MoonBriefingKind.Confirmed)
                costLine = $"<color=#FFD859>${m.Price:N0}</color>{discountTag}  <color=#9AD8A8>(BAL: ${credits:N0})</color>";
            else if (canAfford)
                costLine = $"<color=#FFD859>${m.Price:N0}</color>{discountTag}  <color=#9AD8A8>(AFTER: ${credits - m.Price:N0})</color>";
            else
                costLine = $"<color=#FF6464>${m.Price:N0} (HAVE ${credits:N0})</color>{discountTag}";
            body.AppendLine($"<color=#{labelHex}>TRIP COST</color>   {costLine}");

            // Compact operational line: risk grade + sector.
            body.AppendLine($"<color=#{labelHex}>RISK GRADE</color>  <color=#{tierHex}>{m.RiskGrade}</color>   <color=#{labelHex}>SECTOR:</color> {m.ClusterLabel}");

            string weatherHex = WeatherLook.ColorOf(m.Level, m.WeatherName);
            // Hidden weather shows "???" with no bonus icons and no bonus row, so nothing about
            // the scrap multipliers leaks out.
            string icons      = m.WeatherHidden ? "" : WeatherLook.BonusIcons(m.ScrapValueMult, m.ScrapAmountMult);

            string weatherLine;
            if (m.WeatherHidden)
                weatherLine = "<color=#888888>???</color>";
            else if (m.IsClearWeather)
                weatherLine = "<color=#7DFF9E>Clear</color>";
            else
                weatherLine = $"<color={weatherHex}>{m.WeatherName}</color>";

            if (!string.IsNullOrEmpty(icons))
                weatherLine += "  " + icons;

            // Surface the active Clear Skies clock when a Clear Skies mod is installed,
            // so "WEATHER NONE" explains itself instead of reading as a bug.
            if (m.ClearSkiesDays > 0)
                weatherLine += $"  <color=#64FF98>[CLEAR SKIES {m.ClearSkiesDays}d]</color>";

            body.AppendLine($"<color=#{labelHex}>WEATHER</color>     {weatherLine}");

            string bonusText = m.WeatherHidden
                ? ""
                : WeatherMultiplierDisplay.BonusText(m.ScrapValueMult, m.ScrapAmountMult);
            if (!string.IsNullOrEmpty(bonusText))
                body.AppendLine($"<color=#{labelHex}>SCRAP BONUS</color> <color=#FFE28A>{bonusText}</color>");

            // Map-wide, weather-independent bonus from a scrap value quota card.
            if (m.CardScrapBonusPct > 0)
                body.AppendLine($"<color=#{labelHex}>CARD BONUS</color>  <color=#64FF98>+{m.CardScrapBonusPct}% SCRAP VALUE (QUOTA CARD)</color>");

            // Scrap commerce: which backup sellers take scrap on this moon.
            if (!string.IsNullOrEmpty(m.SellingNote))
                body.AppendLine($"<color=#{labelHex}>COMMERCE</color>    <color=#7DFF9E>{m.SellingNote}</color>");

            if (!string.IsNullOrEmpty(m.LootSummary))
                body.AppendLine($"<color=#{labelHex}>EST. LOOT</color>   <color=#FFE28A>{m.LootSummary}</color>");

            if (!string.IsNullOrEmpty(m.DayLength))
                body.AppendLine($"<color=#{labelHex}>DAY LENGTH</color>  {m.DayLength}");

            // Rows without data vanish instead of padding the card with placeholder text.
            if (!string.IsNullOrEmpty(m.InteriorsSummary))
                body.AppendLine($"<color=#{labelHex}>INTERIORS</color>   <color=#9AD8FF>{m.InteriorsSummary}</color>");
            if (!string.IsNullOrEmpty(m.ThreatsSummary))
                body.AppendLine($"<color=#{labelHex}>THREATS</color>     <color=#FFA899>{m.ThreatsSummary}</color>");

            if (!string.IsNullOrEmpty(m.WeatherDanger))
                body.AppendLine($"<color=#FF8A65>DANGER:</color>     {m.WeatherDanger}");

            // The blank AppendLine separates the description from the rows above. Each line gets
            // its own colour tag, and the lines are joined by newlines.
            if (!string.IsNullOrEmpty(m.Description))
            {
                body.AppendLine();
                var descLines = m.Description.Split('\n');
                for (int i = 0; i < descLines.Length; i++)
                {
                    if (i > 0) body.AppendLine();
                    body.Append($"<color=#A8C4B0>{descLines[i]}</color>");
                }
            }
        }

        // TrimEnd removes the newline that the last AppendLine leaves behind.
        _briefingInfoBody!.text = body.ToString().TrimEnd();

        _briefingPlanetImg!.sprite = StarMapArt.GetPlanetSprite(m);
        _briefingReticleImg!.color = new Color(m.TierColor.r, m.TierColor.g, m.TierColor.b, 0.85f);

        var weatherIcon = StarMapArt.GetWeatherIcon(m);
        // With no weather icon, the image is disabled and the label falls back to the company hub
        // text or the clear skies text.
        if (weatherIcon != null)
        {
            _briefingWeatherIcon!.enabled = true;
            _briefingWeatherIcon.sprite   = weatherIcon;
            _briefingWeatherIcon.color    = m.WeatherColor;
            _briefingWeatherText!.text    = m.WeatherName.ToUpperInvariant();
            _briefingWeatherText.color    = m.WeatherColor;
        }
        else
        {
            _briefingWeatherIcon!.enabled = false;
            _briefingWeatherText!.text    = m.IsCompany ? "COMPANY HUB" : "CLEAR SKIES";
            _briefingWeatherText.color    = new Color(0.65f, 0.92f, 0.75f, 0.9f);
        }

        _briefingFooterText!.text = kind == MoonBriefingKind.Confirmed
            ? $"<color=#{accentHex}>AUTOPILOT LOCKED · EN ROUTE</color>"
            : $"ORBITAL SCAN · {m.ClusterLabel}";

        if (kind == MoonBriefingKind.RouteConfirm)
            _hintText!.text = "<color=#FFD859>CONFIRM</color> to route  |  <color=#FF8888>DENY</color> back to map  |  moons";
        else if (kind == MoonBriefingKind.Confirmed)
            _hintText!.text = $"<color=#{accentHex}>AUTOPILOT ENGAGED</color>  |  moons for star map";
        else
            _hintText!.text = $"route {m.ShortName.ToLowerInvariant()}  |  moons for star map";
    }

    /// <summary>
    /// In Unity UI, later siblings draw on top. The map root is placed just before the sibling that
    /// holds the terminal's top-right text, so that text stays visible above the map. If that
    /// sibling is not found, the map goes last and draws over everything.
    /// </summary>
    private void BringToFront(Terminal terminal)
    {
        if (_rootObj == null || _attachedParent == null) return;

        int anchorIdx = terminal?.topRightText != null
            ? FindAncestorSiblingIndex(terminal.topRightText.transform, _attachedParent)
            : -1;

        if (anchorIdx >= 0)
        {
            int mapIdx = _rootObj.transform.GetSiblingIndex();
            // Moving the map from before the anchor shifts the anchor down by one. For example,
            // with the map at 2 and the anchor at 5, the map is set to 4, and afterwards the
            // anchor sits at 5 again, directly after the map.
            _rootObj.transform.SetSiblingIndex(mapIdx < anchorIdx ? anchorIdx - 1 : anchorIdx);
        }
        else
        {
            _rootObj.transform.SetAsLastSibling();
        }

        if (_rootGroup != null)
            _rootGroup.alpha = 1f;
        if (_topBarObj   != null)
            _topBarObj.SetActive(true);
        if (_botBarObj   != null)
            _botBarObj.SetActive(true);

        HideTerminalTextAndScrollbar(terminal);
        TerminalQuality.EnsureSharpForStarMap(terminal);
    }

    private void HideTerminalTextAndScrollbar(Terminal terminal)
    {
        if (terminal == null) return;

        // The CanvasGroup is looked up once and then cached. The "Scroll View" child is preferred,
        // with screenText's own transform as a fallback, and a CanvasGroup is added if none
        // exists. Setting its alpha to 0 hides the text while leaving the object active.
        if (_scrollViewGroup == null && _attachedParent != null)
        {
            var scrollViewTr = _attachedParent.Find("Scroll View");
            if (scrollViewTr == null && terminal.screenText != null)
                scrollViewTr = terminal.screenText.transform;

            if (scrollViewTr != null)
            {
                _scrollViewGroup = scrollViewTr.GetComponent<CanvasGroup>();
                if (_scrollViewGroup == null)
                    _scrollViewGroup = scrollViewTr.gameObject.AddComponent<CanvasGroup>();
            }
        }
        if (_scrollViewGroup != null) _scrollViewGroup.alpha = 0f;

        // The scrollbar is recorded only if it was active, so the restore step reactivates only
        // what this method hid.
        if (terminal.scrollBarVertical != null && terminal.scrollBarVertical.gameObject.activeSelf)
        {
            _hiddenScrollbarObj = terminal.scrollBarVertical.gameObject;
            _hiddenScrollbarObj.SetActive(false);
        }
    }

    private void RestoreTerminalTextAndScrollbar()
    {
        // This reverses HideTerminalTextAndScrollbar. The scrollbar reference is cleared, so a
        // second call leaves the scrollbar alone.
        if (_scrollViewGroup != null) _scrollViewGroup.alpha = 1f;
        if (_hiddenScrollbarObj != null)
        {
            _hiddenScrollbarObj.SetActive(true);
            _hiddenScrollbarObj = null;
        }
    }

    /// <summary>
    /// The loop climbs from tr until it reaches the ancestor that sits directly under parent. It
    /// returns -1 when tr is not below parent at all.
    /// </summary>
    private static int FindAncestorSiblingIndex(Transform tr, Transform parent)
    {
        while (tr != null && tr.parent != parent) tr = tr.parent;
        return (tr != null && tr.parent == parent) ? tr.GetSiblingIndex() : -1;
    }

    /// <summary>
    /// Closing clears the open state, the briefing, focus and navigation, so the next open starts
    /// at the overview. The telemetry indices are set to -2 instead of -1, so they differ even from
    /// the -1 value meaning "nothing selected".
    /// </summary>
    private void HideInternal()
    {
        _isOpen        = false;
        _briefingKind  = MoonBriefingKind.None;
        _typedFocusIdx = -1;
        _arrowFocusLevelId = -1;
        _lastTelemetryIdx  = -2;
        _focusedBodyIdx    = -1;  // overview: nothing selected
        _lastTelemetryBodyIdx = -2;
        _navLevel = NavLevel.All;
        _navSystemIdx = -1;
        _navBodyIdx   = -1;
        _navChildIdx  = -1;
        if (_rootObj != null)
            _rootObj.SetActive(false);

        RestoreTerminalTextAndScrollbar();

        // Terminal quality is refreshed only while someone is still using the terminal.
        if (_terminal != null && _terminal.terminalInUse)
            TerminalQuality.RefreshQuality(_terminal);
    }

    private static Transform ResolveTerminalParent(Terminal terminal)
    {
        // Returns null without a terminal or its screen; otherwise the "MainContainer" child is
        // preferred over the screen transform itself.
        if (terminal == null || terminal.terminalUIScreen == null) return null;
        var mainContainer = terminal.terminalUIScreen.transform.Find("MainContainer");
        return mainContainer != null ? mainContainer : terminal.terminalUIScreen.transform;
    }

    private void ReadTerminalTheme(Terminal terminal)
    {
        // Pull theme colors directly from the terminal so the map inherits
        // whichever palette is currently active.
        if (terminal?.screenText?.textComponent != null)
        {
            _font = terminal.screenText.textComponent.font;
            var c = terminal.screenText.textComponent.color;
            // The terminal's text colour is adopted as the accent only if it is visible enough:
            // alpha above 0.2 and a channel sum above 0.15. For example, (0.05, 0.05, 0.04) sums
            // to 0.14 and is rejected, so the previous accent stays.
            if (c.a > 0.2f && (c.r + c.g + c.b) > 0.15f)
                _accent = new Color(c.r, c.g, c.b, 1f);
        }
        // The background is always recomputed from the accent. A white accent gives (0.024, 0.038,
        // 0.028, 0.99), which is near black with the green channel slightly strongest.
        _bgDark = new Color(_accent.r * 0.024f, _accent.g * 0.038f, _accent.b * 0.028f, 0.99f);
    }
}
