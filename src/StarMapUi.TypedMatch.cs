/*
 * Matches typed terminal text against the star map's moons and drives two pieces of UI from the
 * result: a no-match warning in the hint bar and the closeup detail panel. Both matchers clean the
 * input the same way before comparing it to ShortName and FullName: they trim it, lowercase it,
 * collapse repeated spaces and strip one leading verb. UpdateNoMatchHint receives a focus index
 * that has already been resolved and only switches the warning on or off. The _noMatchShown flag
 * records that the hint text was overwritten, so UpdateHintBar restores it exactly once.
 * RefreshCloseupBox reads _typedFocusIdx, _focusedBodyIdx and _layout and, from them, shows a
 * planet summary, shows a moon's detail, or hides the box.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using TMPro;

namespace ZenlaVex;

internal sealed partial class StarMapUi : MonoBehaviour
{
    /// <summary>Shows a hint when the typed command names a word that isn't a moon — the panel is
    /// about to fall back to the currently selected moon, which is the confusing case.</summary>
    private void UpdateNoMatchHint(string typed, int focus)
    {
        // A null input becomes empty here, so it can never produce a warning.
        string input = (typed ?? "").Trim().ToLowerInvariant();
        // A negative focus means no moon was resolved for this input; anything shorter than three
        // characters never warns.
        bool noMatch = focus < 0 && input.Length >= 3;
        if (noMatch)
        {
            // Strip a leading read verb ("route"/"info") so "info yalls" matches "yalls".
            string word = input.StartsWith("route ") ? input.Substring(6)
                        : input.StartsWith("info ")  ? input.Substring(5)
                        : input;
            // A bare command without its verb (e.g. "info" while still typing "info moons")
            // is not a typo — suppress so the hint doesn't falsely warn mid-command.
            if (ReferenceEquals(word, input))
            {
                // The check runs both ways: a partial verb such as "inf" is a prefix of a command
                // start, and input that already begins with a command start is also treated as a
                // command rather than a typo.
                foreach (string c in CommandStarts)
                {
                    if (input.StartsWith(c, StringComparison.Ordinal) || c.StartsWith(input, StringComparison.Ordinal))
                    {
                        noMatch = false;
                        break;
                    }
                }
            }
            // A 1-char "word" (route a …) is a prefix of many names — not a typo.
            if (noMatch && word.Trim().Length < 2)
            {
                // For example, "route a" leaves the word "a", which is too short to call a typo.
                noMatch = false;
            }
        }
        if (noMatch)
        {
            // The flag records that the hint bar now holds the warning instead of its normal text.
            _noMatchShown = true;
            if (_hintText != null)
            {
                _hintText.text = "<color=#FF9C8A>no moon matches \"" + input + "\"</color>  |  ↑/↓ browse | ←/→ sectors";
            }
        }
        else if (_noMatchShown)
        {
            // The hint bar is rebuilt only when the warning was actually showing, so ordinary
            // typing doesn't rewrite it on every call.
            _noMatchShown = false;
            UpdateHintBar();
        }
    }

    /// <summary>True when <paramref name="rawTyped"/> unambiguously names exactly one moon.</summary>
    private bool TypedNamesOneMoon(string rawTyped)
    {
        string typed = rawTyped.Trim().ToLowerInvariant();
        // The loop is needed because one Replace pass turns three spaces into two.
        while (typed.Contains("  "))
        {
            typed = typed.Replace("  ", " ");
        }

        // Only one leading verb is stripped, and "r " is accepted as a short form of "route ".
        if (typed.StartsWith("route "))
        {
            typed = typed.Substring(6).Trim();
        }
        else if (typed.StartsWith("info "))
        {
            typed = typed.Substring(5).Trim();
        }
        else if (typed.StartsWith("r "))
        {
            typed = typed.Substring(2).Trim();
        }

        // A single character is treated as never naming exactly one moon.
        if (typed.Length < 2)
        {
            return false;
        }

        var prefixHits = 0;
        // An exact match on either name returns true at once, even if other moons share that text
        // as a prefix.
        foreach (var m in _moons)
        {
            if (string.Equals(m.ShortName, typed, StringComparison.OrdinalIgnoreCase)
                || string.Equals(m.FullName, typed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (m.ShortName.StartsWith(typed, StringComparison.OrdinalIgnoreCase)
                || m.FullName.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
            {
                // A moon counts once even when both of its names start with the input.
                prefixHits++;
            }
        }

        // Two or more prefix matches make the input ambiguous, and zero means it names nothing;
        // either case gives false. Locked-name masking is not applied in this count.
        return prefixHits == 1;
    }

    /// <summary>Match a chip name within one host's site list — never jumps across hosts.</summary>
    private int MatchTypedMoonInList(string rawTyped, List<StarMapMoon> list)
    {
        // The returned value is an index into the given list, not into _moons; -1 means no match.
        if (string.IsNullOrWhiteSpace(rawTyped) || list == null || list.Count == 0)
        {
            return -1;
        }

        string typed = rawTyped.Trim().ToLowerInvariant();
        while (typed.Contains("  "))
        {
            typed = typed.Replace("  ", " ");
        }

        if (typed.StartsWith("route "))
        {
            typed = typed.Substring(6).Trim();
        }
        else if (typed.StartsWith("info "))
        {
            typed = typed.Substring(5).Trim();
        }
        else if (typed.StartsWith("r "))
        {
            typed = typed.Substring(2).Trim();
        }

        if (typed.Length < 2)
        {
            return -1;
        }

        // Command keywords aren't chip names.
        if (typed.StartsWith("star") || typed.StartsWith("map") || typed.StartsWith("moon")
            || typed.StartsWith("stor") || typed.StartsWith("help") || typed.StartsWith("best")
            || typed.StartsWith("scan") || typed.StartsWith("view") || typed.StartsWith("othe")
            || typed.StartsWith("conf") || typed.StartsWith("deny") || typed.StartsWith("tier")
            || typed == "next" || typed == "prev" || typed == "open" || typed == "all"
            || typed == "t0" || typed == "t1" || typed == "t2" || typed == "t3" || typed == "t4")
        {
            // Because these are prefix tests, any site name that starts with one of these stems is
            // also never matched here.
            return -1;
        }

        // Read once so that all three passes below apply the same masking setting.
        bool maskLockedNames = StarMap.MaskLockedNames;

        // The input must be at least three characters and a prefix of "company"; if the list has
        // no company entry, matching continues with the normal passes.
        if ("company".StartsWith(typed, StringComparison.OrdinalIgnoreCase) && typed.Length >= 3)
        {
            int companyIdx = list.FindIndex(m => m.IsCompany);
            if (companyIdx >= 0)
            {
                return companyIdx;
            }
        }

        // Exact short codes before prefixes, card-visible sites only.
        for (int i = 0; i < list.Count; i++)
        {
            var m = list[i];
            // Locked sites with masked names are skipped in every pass, so typing can't select a
            // hidden name.
            if (m.IsLocked && maskLockedNames)
            {
                continue;
            }

            if (string.Equals(m.ShortName, typed, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        // The first prefix match in list order wins. This differs from TypedNamesOneMoon, which
        // requires the prefix match to be unique.
        for (int i = 0; i < list.Count; i++)
        {
            var m = list[i];
            if (m.IsLocked && maskLockedNames)
            {
                continue;
            }
            if (m.ShortName.StartsWith(typed, StringComparison.OrdinalIgnoreCase)
                || m.FullName.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        // The substring fallback checks ShortName only and needs at least three characters, to
        // keep short inputs from matching inside many codes.
        if (typed.Length >= 3)
        {
            for (int i = 0; i < list.Count; i++)
            {
                var m = list[i];
                if (m.IsLocked && maskLockedNames)
                {
                    continue;
                }

                if (m.ShortName.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return i;
                }
            }
        }

        // Reached when every pass fails, including when all entries are masked.
        return -1;
    }

    /// <summary>Detail panel for the browse target.</summary>
    private void RefreshCloseupBox()
    {
        if (_closeupBox == null)
        {
            return;
        }

        // Planet browsing — the body box, not a moon.
        if ((_typedFocusIdx < 0 || _typedFocusIdx >= _moons.Count)
            && _focusedBodyIdx >= 0
            && _layout != null
            && _focusedBodyIdx < _layout.Bodies.Count)
        {
            // This branch runs only when no valid moon is focused but a valid body is; the moon
            // panel below takes priority.
            var body = _layout.Bodies[_focusedBodyIdx];
            var nav = ActiveNavBody;
            _closeupBox.SetActive(true);
            string bodyHex = ColorUtility.ToHtmlStringRGB(body.Body.OrbitColor);
            string bodyName = CleanBodyName(body.Body.Label).ToUpperInvariant();
            _closeupTitle!.text = bodyName + "  <color=#" + bodyHex + ">[PLANET]</color>";
            var planetText = new StringBuilder();
            if (!string.IsNullOrEmpty(body.Body.Subtitle))
            {
                planetText.AppendLine("<color=#9AD8FF>" + body.Body.Subtitle + "</color>");
            }

            // When there is no nav body, the count is zero and the moon list is skipped.
            int orbiting = nav != null ? nav.ChildMoons.Count : 0;
            planetText.AppendLine($"ORBITING MOONS: <color=#{bodyHex}>{orbiting}</color>");
            if (nav != null && orbiting > 0)
            {
                int shown = 0;
                // At most six moons are listed. Child indices outside _moons are skipped without
                // being counted, so they fall into the "+N more" total.
                for (int i = 0; i < nav.ChildMoons.Count && shown < 6; i++)
                {
                    int ci = nav.ChildMoons[i];
                    if (ci < 0 || ci >= _moons.Count)
                    {
                        continue;
                    }

                    var m = _moons[ci];
                    // The masked placeholder is used only when the moon is locked and masking is
                    // on; otherwise the short code is shown.
                    string moonName = m.IsLocked && StarMap.MaskLockedNames ? "??. ?????" : m.ShortName;
                    // Locked takes precedence over free, and a price of zero or less reads as
                    // FREE.
                    string price = m.IsLocked ? "LOCKED" : m.Price <= 0 ? "FREE" : $"${m.Price}";
                    // Weather is left off the line for locked moons, hidden weather and clear
                    // weather.
                    string weather = (m.IsLocked || m.WeatherHidden || m.IsClearWeather)
                        ? ""
                        : " <color=" + WeatherLook.ColorOf(m.Level, m.WeatherName) + ">" + m.WeatherName + "</color>";
                    planetText.AppendLine("  • " + moonName + " <color=#FFD859>" + price + "</color>" + weather);
                    shown++;
                }

                if (orbiting > shown)
                {
                    // For example, eight orbiting moons with six shown gives "+2 more...".
                    planetText.AppendLine($"  <color=#789A82>+{orbiting - shown} more...</color>");
                }
            }

            planetText.Append("<color=#" + ColorUtility.ToHtmlStringRGB(_accent) + ">> PRESS ↓ OR ENTER FOR MOONS</color>");
            _closeupBody!.text = planetText.ToString();
            return;
        }

        // With neither a moon nor a body focused, the panel is hidden.
        if (_typedFocusIdx < 0 || _typedFocusIdx >= _moons.Count)
        {
            _closeupBox.SetActive(false);
            return;
        }

        var moon = _moons[_typedFocusIdx];
        _closeupBox.SetActive(true);
        string tierHex = ColorUtility.ToHtmlStringRGB(moon.TierColor);
        _closeupTitle!.text = moon.FullName.ToUpperInvariant() + "  <color=#" + tierHex + ">[" + moon.TierLabel + "]</color>";

        // Without a terminal, credits count as zero, so every priced moon shows as SHORT.
        int credits = _terminal != null ? _terminal.groupCredits : 0;
        // For example, a price of 1200 with 900 credits shows "$1,200 (SHORT)" in red; the N0
        // format adds thousands separators.
        string costLine = moon.Price <= 0
            ? "<color=#7DFF9E>FREE ($0)</color>"
            : credits >= moon.Price
                ? $"<color=#FFD859>${moon.Price:N0}</color>"
                : $"<color=#FF6464>${moon.Price:N0} (SHORT)</color>";

        string weatherHex = WeatherLook.ColorOf(moon.Level, moon.WeatherName);
        // Bonus icons are suppressed along with the weather name when the weather is hidden.
        string bonusIcons = moon.WeatherHidden
            ? ""
            : WeatherLook.BonusIcons(moon.ScrapValueMult, moon.ScrapAmountMult);
        string weatherLine = moon.WeatherHidden
            ? "<color=#888888>???</color>"
            : (moon.IsClearWeather
                ? "<color=#7DFF9E>Clear</color>"
                : "<color=" + weatherHex + ">" + moon.WeatherName + "</color>");
        if (!string.IsNullOrEmpty(bonusIcons))
        {
            weatherLine += " " + bonusIcons;
        }

        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(moon.Subtitle))
        {
            sb.AppendLine("<color=#9AD8FF>" + moon.Subtitle + "</color>");       // the moon's own tagline
        }

        // Same-host siblings clustered like colony sites.
        if (_layout != null && _layout.SameBodyHost != null && _layout.SiteSiblings != null
            && _typedFocusIdx < _layout.SameBodyHost.Length)
        {
            // A negative SameBodyHost entry means the moon is its own host, so its own index is
            // used to look up the sibling list.
            int hostIdx = _layout.SameBodyHost[_typedFocusIdx] >= 0 ? _layout.SameBodyHost[_typedFocusIdx] : _typedFocusIdx;
            var siblings = hostIdx >= 0 && hostIdx < _layout.SiteSiblings.Length ? _layout.SiteSiblings[hostIdx] : null;
            // The site line appears only when the host has more than one site.
            if (siblings != null && siblings.Count > 1)
            {
                // The position is 1-based; for example, being second in the sibling list shows
                // "SITE 2/3".
                int pos = siblings.IndexOf(_typedFocusIdx) + 1;
                string host = _moons[hostIdx].ShortName.ToUpperInvariant();
                // The key hint depends on the navigation level: at moon level, left and right
                // switch between sites.
                string hint = _navLevel == NavLevel.Moon ? "←/→ switch" : "↓ sites";
                sb.AppendLine($"<color=#78E8FF>SITE {pos}/{siblings.Count} · {host} ({hint})</color>");
            }
        }

        // A locked moon shows only the lock notice and its sector; cost, weather and loot details
        // are withheld.
        if (moon.IsLocked)
        {
            sb.AppendLine("<color=#FF7878>ROUTE LOCKED</color>");
            sb.AppendLine("SECTOR: " + moon.TierLabel);
        }
        else
        {
            sb.AppendLine("COST: " + costLine + "   RISK: <color=#" + tierHex + ">" + moon.RiskGrade + "</color>");
            sb.AppendLine("WEATHER: " + weatherLine);
            string bonusText = moon.WeatherHidden
                ? ""
                : WeatherMultiplierDisplay.BonusText(moon.ScrapValueMult, moon.ScrapAmountMult);
            if (!string.IsNullOrEmpty(bonusText))
            {
                sb.AppendLine("BONUS: <color=#FFE28A>" + bonusText + "</color>");
            }

            // This line appears only for a positive card bonus; zero or negative values are
            // omitted.
            if (moon.CardScrapBonusPct > 0)
            {
                sb.AppendLine($"CARD: <color=#64FF98>+{moon.CardScrapBonusPct}% SCRAP VALUE</color>");
            }

            if (!string.IsNullOrEmpty(moon.SellingNote))
            {
                sb.AppendLine("<color=#7DFF9E>" + moon.SellingNote + "</color>");
            }

            if (!string.IsNullOrEmpty(moon.LootSummary))
            {
                sb.AppendLine("LOOT: <color=#FFE28A>" + moon.LootSummary + "</color>");
            }

            if (!string.IsNullOrEmpty(moon.DayLength))
            {
                sb.AppendLine("DAY: " + moon.DayLength);
            }

            if (!string.IsNullOrEmpty(moon.InteriorsSummary))
            {
                sb.AppendLine("INTERIOR: <color=#9AD8FF>" + moon.InteriorsSummary + "</color>");
            }

            if (!string.IsNullOrEmpty(moon.ThreatsSummary))
            {
                sb.AppendLine("THREATS: <color=#FFA899>" + moon.ThreatsSummary + "</color>");
            }

            // Append is used rather than AppendLine, so the panel text ends without a trailing
            // newline.
            sb.Append(
                moon.IsCurrent
                    ? "<color=#7DFF9E>> CURRENT ORBIT</color>"
                    : "<color=#" + ColorUtility.ToHtmlStringRGB(_accent) + ">> PRESS ENTER FOR BRIEFING</color>");
        }

        _closeupBody!.text = sb.ToString();
    }
}
