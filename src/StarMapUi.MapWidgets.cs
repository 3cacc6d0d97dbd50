/*
 * Builds and refreshes the star map overlay's widgets. RebuildMapLayout sets the tab-bar and
 * viewport insets, forces a canvas update so the viewport size is current, and picks a size tier
 * from the moon count. It then asks StarMapLayout.Compute for positions, destroys the previous
 * widgets and recreates sector tags, host bodies and one widget per moon. Each new widget goes
 * into _widgets, _bodyWidgets or _auxLabelObjs so later code can animate or remove it.
 * RefreshHeaderAndTabs rewrites the header line, the tier legend and the tab bar's rich text from
 * _allMoons, _pages and the navigation indices. Both methods end by refreshing dependent pieces
 * such as the side list and the dock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ZenlaVex
{
    // ============================================================
    //  StarMap overlay — an orbital map drawn over the terminal screen.
    //
    //  Layout: a header strip (title + catalog summary + legend), a tab
    //  bar for sectors / systems, an optional side list on the left and
    //  the map viewport to its right showing the bodies, sector tags and
    //  every moon with a name row and a sub-label (price, bonuses, risk,
    //  sites).
    //
    //  Colour contract for moon sub-labels:
    //    WHITE  = The Company (name row)
    //    🟢 GREEN = Route is FREE (Cost = 0) or fuel-discounted
    //    🟡 YELLOW = Player can afford the route
    //    🔴 RED = Player cannot afford the route
    //  Tier (open / T1–T4) tints the planet/pin art and the legend.
    //
    //  Tabs: ←/→ select a sector / system.
    // ============================================================
    internal sealed partial class StarMapUi : MonoBehaviour
    {
        /// <summary>
        /// Tears down and recreates every map widget for the current page, so it must run whenever
        /// the moon set, the viewport size, MapScale or the label settings change. Any references
        /// to old widgets held elsewhere point at destroyed objects afterwards, because the widget
        /// lists are emptied and refilled here.
        /// </summary>
        private void RebuildMapLayout()
        {
            // The tab bar shows when there are several sector pages or any moons at all. A null
            // ShowSideList setting counts as enabled, so the side list shows by default.
            bool showTabBar = _pages.Count > 1 || _allMoons.Count > 0;
            bool showSideList = StarMap.ShowSideList == null || StarMap.ShowSideList.Value;
            // The top inset leaves room for the header alone (20 units) or for the header plus the
            // tab bar (34). Both the side list and the viewport keep a matching 20-unit bottom
            // margin.
            float topInset = showTabBar ? -34f : -20f;

            if (_tabBarObj != null)
                _tabBarObj.SetActive(showTabBar);

            if (_sideListObj != null)
            {
                RectTransform sideRect = _sideListObj.GetComponent<RectTransform>();
                sideRect.offsetMax = new Vector2(0f, topInset);
                sideRect.offsetMin = new Vector2(0f, 20f);
            }

            if (_viewportRect != null)
            {
                // With the side list on, the viewport starts at SideBarWidthAnchor across the
                // parent instead of its left edge, so the two never overlap.
                _viewportRect.anchorMin = new Vector2(showSideList ? SideBarWidthAnchor : 0f, 0f);
                _viewportRect.anchorMax = new Vector2(1f, 1f);
                _viewportRect.offsetMax = new Vector2(0f, topInset);
                _viewportRect.offsetMin = new Vector2(0f, 20f);
            }

            // The anchors were just changed, so the canvas is refreshed before the viewport's rect
            // is read. Otherwise the width and height below would still reflect the previous
            // layout.
            SafeForceUpdateCanvases();

            // The map lays out the first sector page when pages exist; with no pages it falls back
            // to every moon.
            _moons = _pages.Count > 0 ? _pages[0].Moons : _allMoons;
            // The viewport size is floored at 220 by 140 so a collapsed or not-yet-sized rect
            // still gives the layout usable space. Without a viewport a fixed 440 by 240 is
            // assumed. The values are cached in _lastVpW and _lastVpH, so that Update can detect a
            // later size change.
            float vpW = _viewportRect != null ? Mathf.Max(220f, _viewportRect.rect.width) : 440f;
            float vpH = _viewportRect != null ? Mathf.Max(140f, _viewportRect.rect.height) : 240f;
            _lastVpW = vpW;
            _lastVpH = vpH;

            int moonCount = _moons.Count;
            bool hideLabels = HideOverviewLabels;

            // Size tier by how crowded the page is.
            float planetSize, spacing, nameFont, subFont, weatherIconSize, labelWidth, labelBand;
            // Three density tiers: up to MaxMoonsPerSectorPage moons, up to 28, and more. Each
            // tier shrinks planets, spacing, fonts and label boxes. When labels are hidden,
            // planets get a few units more because no label band competes for the space.
            if (moonCount <= MaxMoonsPerSectorPage)
            {
                planetSize = hideLabels ? 24f : 21f;
                spacing = 28f;
                nameFont = 8.2f;
                subFont = 6.6f;
                weatherIconSize = 12.5f;
                labelWidth = 80f;
                labelBand = 19f;
            }
            else if (moonCount <= 28)
            {
                planetSize = hideLabels ? 18f : 16f;
                spacing = 22f;
                nameFont = 7.4f;
                subFont = 6f;
                weatherIconSize = 10.5f;
                labelWidth = 68f;
                labelBand = 16f;
            }
            else
            {
                planetSize = hideLabels ? 13.5f : 11.5f;
                spacing = 17f;
                nameFont = 6.6f;
                subFont = 5.4f;
                weatherIconSize = 8.5f;
                labelWidth = 58f;
                labelBand = 14f;
            }

            // Every tier value is multiplied by MapScale. At a scale of 1.5 the sparse tier's
            // planetSize of 21 becomes 31.5 and its nameFont of 8.2 becomes 12.3.
            float scale = MapScale;
            planetSize *= scale;
            spacing *= scale;
            nameFont *= scale;
            subFont *= scale;
            weatherIconSize *= scale;
            labelWidth *= scale;
            labelBand *= scale;

            _mapWorldRect.sizeDelta = new Vector2(vpW, vpH);
            // StarMapLayout.Compute returns positions, radii, body nodes, sector tags and the
            // site-grouping tables that the widget code below indexes by moon position. Everything
            // read later from _layout comes from this call.
            _layout = StarMapLayout.Compute(_moons, _availableBodies, hideLabels, vpW, vpH, planetSize, spacing, labelWidth, labelBand);
            // Resetting the orbit clock restarts the ship and orbit animation from its starting
            // pose for the new layout.
            _orbitTime = 0f;

            // ---- clear previous widgets ----
            foreach (PlanetWidget widget in _widgets)
            {
                // Destroying a widget's root also removes its child reticle, planet, pins, ship
                // and labels. The null check skips roots that were already destroyed.
                if (widget.Root != null)
                    Destroy(widget.Root.gameObject);
            }
            _widgets.Clear();

            foreach (BodyWidget bodyWidget in _bodyWidgets)
            {
                if (bodyWidget.Root != null)
                    Destroy(bodyWidget.Root.gameObject);
            }
            _bodyWidgets.Clear();

            foreach (GameObject labelObj in _auxLabelObjs)
            {
                if (labelObj != null)
                    Destroy(labelObj);
            }
            _auxLabelObjs.Clear();

            // ---- sector tags ----
            if (_layout.SectorTags != null)
            {
                // Each sector tag becomes a free-standing text label under _auxLabelsParent, 12
                // units tall and as wide as the layout asked. Auto-sizing between 5 and 7 plus an
                // ellipsis keeps long sector names inside that width.
                foreach (StarMapSectorTag tag in _layout.SectorTags)
                {
                    var tagObj = new GameObject("Sector_" + tag.Label, typeof(RectTransform));
                    tagObj.transform.SetParent(_auxLabelsParent, false);
                    RectTransform tagRect = tagObj.GetComponent<RectTransform>();
                    tagRect.anchoredPosition = tag.Position;
                    tagRect.sizeDelta = new Vector2(tag.Width, 12f);
                    TextMeshProUGUI tagText = AddTmpChild(tagObj, tag.Label, 6.8f, TextAlignmentOptions.Center,
                        new Color(tag.Color.r, tag.Color.g, tag.Color.b, 0.84f));
                    tagText.fontStyle = FontStyles.Bold;
                    tagText.enableWordWrapping = false;
                    tagText.enableAutoSizing = true;
                    tagText.fontSizeMin = 5f;
                    tagText.fontSizeMax = 7f;
                    tagText.overflowMode = TextOverflowModes.Ellipsis;
                    _auxLabelObjs.Add(tagObj);
                }
            }

            // ---- host bodies ----
            if (_layout.Bodies != null && _bodiesParent != null)
            {
                for (int bodyIdx = 0; bodyIdx < _layout.Bodies.Count; bodyIdx++)
                {
                    // Bodies are drawn only when StarMapArt has a sprite for them. A skipped body
                    // gets no BodyWidget, but the Index stored on the others is still the position
                    // in _layout.Bodies, so indices in _bodyWidgets can have gaps.
                    StarMapBodyNode node = _layout.Bodies[bodyIdx];
                    Sprite bodySprite = StarMapArt.GetBodySprite(node.Body);
                    if (bodySprite == null)
                        continue;

                    var bodyObj = new GameObject("Body_" + node.Body.Name, typeof(RectTransform), typeof(CanvasGroup));
                    bodyObj.transform.SetParent(_bodiesParent, false);
                    RectTransform bodyRect = bodyObj.GetComponent<RectTransform>();
                    bodyRect.anchoredPosition = node.Position;
                    bodyRect.sizeDelta = new Vector2(node.Size, node.Size);
                    CanvasGroup bodyGroup = bodyObj.GetComponent<CanvasGroup>();
                    // The CanvasGroup gives the whole body, title included, one alpha value that
                    // other code can fade. It starts slightly translucent at 0.96.
                    bodyGroup.alpha = 0.96f;

                    var spriteObj = new GameObject("Sprite", typeof(RectTransform), typeof(Image));
                    spriteObj.transform.SetParent(bodyObj.transform, false);
                    // The sprite child stretches to fill the body rect, and preserveAspect keeps
                    // non-square art from being squashed to the node's square size.
                    StretchRect(spriteObj.GetComponent<RectTransform>(), 0f, 0f);
                    Image spriteImage = spriteObj.GetComponent<Image>();
                    spriteImage.sprite = bodySprite;
                    spriteImage.preserveAspect = true;
                    spriteImage.raycastTarget = false;

                    RectTransform titleRect = null;
                    TextMeshProUGUI titleText = null;
                    // A title is added only when the layout asks for one and the body has a label.
                    // A leading "GAS GIANT:" prefix, matched case-insensitively, is cut off by
                    // skipping its ten characters and trimming the rest.
                    if (node.ShowTitle && !string.IsNullOrEmpty(node.Body.Label))
                    {
                        string title = node.Body.Label.StartsWith("GAS GIANT:", StringComparison.OrdinalIgnoreCase)
                            ? node.Body.Label.Substring(10).Trim()
                            : node.Body.Label;
                        var titleObj = new GameObject("BodyTitle", typeof(RectTransform));
                        titleObj.transform.SetParent(bodyObj.transform, false);
                        titleRect = titleObj.GetComponent<RectTransform>();
                        // The title sits 4 units above the body's top edge. For a body of size 40
                        // it is placed at y = 24, in a 120 by 11 box tinted with the body's orbit
                        // colour at 0.7 alpha.
                        titleRect.anchoredPosition = new Vector2(0f, node.Size * 0.5f + 4f);
                        titleRect.sizeDelta = new Vector2(120f, 11f);
                        titleText = AddTmpChild(titleObj, title, 5.8f * MapScale, TextAlignmentOptions.Center,
                            new Color(node.Body.OrbitColor.r, node.Body.OrbitColor.g, node.Body.OrbitColor.b, 0.7f));
                        titleText.enableWordWrapping = false;
                    }

                    // The body widget keeps the title references, which stay null when no title
                    // was made, so later code can update or fade the title together with the body.
                    _bodyWidgets.Add(new BodyWidget
                    {
                        Body = node.Body,
                        Index = bodyIdx,
                        Root = bodyRect,
                        Group = bodyGroup,
                        Title = titleRect,
                        TitleText = titleText
                    });
                }
            }

            // ---- moons ----
            bool showWeather = StarMap.ShowWeatherIcons != null && StarMap.ShowWeatherIcons.Value;
            // The weather and cost settings count as off when their config entry is null, unlike
            // ShowSideList, which defaults to on.
            bool showCost = StarMap.ShowCostOnLabels != null && StarMap.ShowCostOnLabels.Value;
            bool maskLocked = StarMap.MaskLockedNames;

            for (int i = 0; i < _moons.Count; i++)
            {
                StarMapMoon moon = _moons[i];
                // A non-negative SameBodyHost entry marks this moon as a secondary landing site on
                // a body that another moon already draws. Missing or short tables fall back to -1,
                // meaning this moon is its own primary.
                int hostIdx = _layout.SameBodyHost != null && i < _layout.SameBodyHost.Length ? _layout.SameBodyHost[i] : -1;
                bool isSecondarySite = hostIdx >= 0;
                // Only a primary moon reads its sibling list. Pins are drawn only when that list
                // has more than one entry, so a body with a single site shows just its planet.
                List<int> siblings = !isSecondarySite && _layout.SiteSiblings != null && i < _layout.SiteSiblings.Length
                    ? _layout.SiteSiblings[i]
                    : null;
                bool hasSitePins = !isSecondarySite && siblings != null && siblings.Count > 1;
                // MoonRadii holds radii, so the widget's square size is twice the radius.
                float size = _layout.MoonRadii[i] * 2f;
                // The weather icon scales with the moon's SizeScale. 0.5 maps to 0.85 times the
                // tier size and 2.0 maps to 1.15 times; Mathf.Lerp clamps outside that range. With
                // a tier size of 12.5 and SizeScale 1.25 the factor is 1.0, giving 12.5, and the
                // result is always kept between 7 and 16.
                float weatherSize = Mathf.Clamp(weatherIconSize * Mathf.Lerp(0.85f, 1.15f, (moon.SizeScale - 0.5f) / 1.5f), 7f, 16f);

                var moonObj = new GameObject("Moon_" + moon.ShortName, typeof(RectTransform), typeof(CanvasGroup));
                moonObj.transform.SetParent(_nodesParent, false);
                RectTransform moonRect = moonObj.GetComponent<RectTransform>();
                moonRect.anchoredPosition = _layout.Positions[i];
                moonRect.sizeDelta = new Vector2(size, size);
                CanvasGroup moonGroup = moonObj.GetComponent<CanvasGroup>();
                // A secondary site stays invisible unless it is the current moon, so only one
                // widget shows for a shared body while the ship still appears at the right site.
                if (isSecondarySite)
                    moonGroup.alpha = moon.IsCurrent ? 1f : 0f;

                var reticleObj = new GameObject("Reticle", typeof(RectTransform), typeof(Image));
                reticleObj.transform.SetParent(moonObj.transform, false);
                reticleObj.GetComponent<RectTransform>().sizeDelta = new Vector2(size + 9f, size + 9f);
                Image reticle = reticleObj.GetComponent<Image>();
                reticle.sprite = StarMapArt.GetReticleSprite();
                reticle.color = _accent;
                reticle.raycastTarget = false;
                // The reticle is 9 units wider than the planet and marks only the current moon,
                // and only on a primary widget.
                reticle.enabled = !isSecondarySite && moon.IsCurrent;

                var planetObj = new GameObject("Planet", typeof(RectTransform), typeof(Image));
                planetObj.transform.SetParent(moonObj.transform, false);
                planetObj.GetComponent<RectTransform>().sizeDelta = new Vector2(size, size);
                Image planet = planetObj.GetComponent<Image>();
                planet.sprite = StarMapArt.GetPlanetSprite(moon);
                planet.preserveAspect = true;
                planet.raycastTarget = false;
                // Secondary sites never draw their own planet; the primary widget's planet and
                // site pins stand in for them.
                if (isSecondarySite)
                    planet.enabled = false;

                // Several landing sites on one body: one pin per site.
                List<Image> pinImages = null;
                List<int> pinMoonIndices = null;
                if (hasSitePins)
                {
                    pinImages = new List<Image>(siblings.Count);
                    pinMoonIndices = new List<int>(siblings.Count);
                    Sprite pinSprite = StarMapArt.GetSitePinSprite();
                    // Pins are 30 percent of the planet size, clamped to 4.5 to 8.5. A 20-unit
                    // planet gives 6-unit pins and a 40-unit planet is capped at 8.5.
                    float pinSize = Mathf.Clamp(size * 0.3f, 4.5f, 8.5f);
                    for (int k = 0; k < siblings.Count; k++)
                    {
                        Vector2 offset;
                        // Two and three sites use hand-placed offsets. Four or more are spread
                        // evenly on a circle of radius 0.25 starting at the top: with four, the
                        // angles π/2, π, 3π/2 and 2π put pins at top, left, bottom and right.
                        if (siblings.Count == 2)
                        {
                            offset = k == 0 ? new Vector2(-0.22f, 0.18f) : new Vector2(0.22f, -0.16f);
                        }
                        else if (siblings.Count == 3)
                        {
                            offset = k == 0 ? new Vector2(0f, 0.25f)
                                : k == 1 ? new Vector2(-0.24f, -0.14f)
                                : new Vector2(0.24f, -0.14f);
                        }
                        else
                        {
                            float angle = Mathf.PI * 0.5f + k * (Mathf.PI * 2f / siblings.Count);
                            offset = new Vector2(Mathf.Cos(angle) * 0.25f, Mathf.Sin(angle) * 0.25f);
                        }

                        var pinObj = new GameObject($"SitePin_{k}", typeof(RectTransform), typeof(Image));
                        pinObj.transform.SetParent(moonObj.transform, false);
                        RectTransform pinRect = pinObj.GetComponent<RectTransform>();
                        // Offsets are fractions of the planet size, so they scale with it. Offset
                        // (0.22, -0.16) on a 20-unit planet lands at (4.4, -3.2).
                        pinRect.anchoredPosition = offset * size;
                        pinRect.sizeDelta = new Vector2(pinSize, pinSize);
                        Image pin = pinObj.GetComponent<Image>();
                        pin.sprite = pinSprite;
                        pin.raycastTarget = false;
                        // Each pin takes the tier colour of the sibling moon it stands for,
                        // blended 35 percent toward white, and pinMoonIndices keeps the same order
                        // so a pin can be matched back to its moon.
                        pin.color = Color.Lerp(_moons[siblings[k]].TierColor, Color.white, 0.35f);
                        pinImages.Add(pin);
                        pinMoonIndices.Add(siblings[k]);
                    }
                }

                // Weather icons appear only on primary widgets and only when the setting is on and
                // StarMapArt returns an icon for this moon. It sits at the planet's upper-right
                // edge.
                Sprite weatherSprite = !isSecondarySite && showWeather ? StarMapArt.GetWeatherIcon(moon) : null;
                Image weatherImage = null;
                if (weatherSprite != null)
                {
                    var weatherObj = new GameObject("Weather", typeof(RectTransform), typeof(Image));
                    weatherObj.transform.SetParent(moonObj.transform, false);
                    RectTransform weatherRect = weatherObj.GetComponent<RectTransform>();
                    weatherRect.anchoredPosition = new Vector2(size * 0.48f, size * 0.42f);
                    weatherRect.sizeDelta = new Vector2(weatherSize, weatherSize);
                    weatherImage = weatherObj.GetComponent<Image>();
                    weatherImage.sprite = weatherSprite;
                    weatherImage.color = moon.WeatherColor;
                    weatherImage.raycastTarget = false;
                }

                var shipObj = new GameObject("Ship", typeof(RectTransform), typeof(Image));
                shipObj.transform.SetParent(moonObj.transform, false);
                RectTransform shipRect = shipObj.GetComponent<RectTransform>();
                // The ship's orbit radius grows with the planet: 56 percent of its size plus 4, so
                // a 20-unit planet gives 15.2. The ship starts left of and above the centre, at
                // (-r, 0.6r).
                float orbitRadius = size * 0.56f + 4f;
                shipRect.anchoredPosition = new Vector2(-orbitRadius, orbitRadius * 0.6f);
                shipRect.sizeDelta = new Vector2(10f, 10f);
                Image ship = shipObj.GetComponent<Image>();
                ship.sprite = StarMapArt.GetShipSprite();
                ship.color = _accent;
                ship.raycastTarget = false;
                // The ship is enabled for the current moon even when that moon is a secondary
                // site, which is why such a site's group is kept visible above.
                ship.enabled = moon.IsCurrent;

                // ---- label text ----
                string label = moon.IsLocked && maskLocked ? "??. ?????"
                    : moonCount > 16 ? moon.ShortName
                    : moon.FullName;
                Color labelColor = moon.IsLocked ? new Color(0.62f, 0.66f, 0.68f, 0.95f)
                    : moon.IsCompany ? Color.white
                    : Color.Lerp(moon.TierColor, Color.white, 0.35f);

                // The sub-label is chosen in priority order: company note, locked tier, price line
                // when costs are shown, or a site count. It stays empty when none of these apply.
                string sub = "";
                Color subColor = new Color(0.75f, 0.85f, 0.78f, 0.92f);
                if (moon.IsCompany)
                {
                    sub = moon.SellingNote ?? "COMPANY";
                    subColor = new Color(0.85f, 0.95f, 1f, 0.92f);
                }
                else if (moon.IsLocked)
                {
                    sub = $"LOCKED T{moon.Tier}";
                    subColor = new Color(0.58f, 0.62f, 0.64f, 0.9f);
                }
                else if (showCost)
                {
                    // The price reads "FREE" at zero or below, and an asterisk marks a fuel
                    // discount. A 450 route with a 10 percent discount and a 15 percent bonus on a
                    // three-site body gives "$450* +15% [3S]".
                    string price = moon.Price <= 0 ? "FREE"
                        : moon.FuelDiscountPct > 0 ? $"${moon.Price}*"
                        : $"${moon.Price}";
                    string bonus = moon.CardScrapBonusPct > 0 ? $" +{moon.CardScrapBonusPct}%" : "";
                    string sites = hasSitePins ? $" [{siblings.Count}S]" : "";
                    // Bonus icons are tried only when the weather is known and the page has 18
                    // moons or fewer. When any icons come back they replace the risk grade, so the
                    // line never carries both.
                    string icons = !moon.WeatherHidden && moonCount <= 18
                        ? WeatherLook.BonusIcons(moon.ScrapValueMult, moon.ScrapAmountMult)
                        : "";

                    if (!string.IsNullOrEmpty(icons))
                    {
                        sub = price + bonus + sites + " " + icons;
                    }
                    else
                    {
                        string risk = "";
                        // The risk grade is added only on pages of up to 26 moons and is trimmed
                        // and cut to four characters. A grade of "EXTREME" shows as "EXTR", giving
                        // a line such as "$450 EXTR".
                        if (moonCount <= 26 && !string.IsNullOrEmpty(moon.RiskGrade))
                        {
                            string grade = moon.RiskGrade.Trim();
                            risk = " " + (grade.Length > 4 ? grade.Substring(0, 4) : grade);
                        }
                        sub = price + bonus + risk + sites;
                    }

                    // A free or fuel-discounted route wins over affordability. Otherwise the line
                    // is yellow when group credits cover the price and red when they do not. With
                    // no terminal reference there are no credits to compare, so the line is red.
                    if (moon.Price <= 0 || moon.FuelDiscountPct > 0)
                        subColor = new Color(0.52f, 0.98f, 0.66f, 0.95f);
                    else
                        subColor = _terminal != null && _terminal.groupCredits >= moon.Price
                            ? new Color(1f, 0.88f, 0.38f, 0.98f)
                            : new Color(1f, 0.46f, 0.44f, 0.95f);
                }
                else if (hasSitePins)
                {
                    sub = $"{siblings.Count} SITES";
                    subColor = new Color(0.55f, 0.92f, 1f, 0.92f);
                }

                // The label box height is the name row, plus a sub row only when there is sub
                // text, plus 1.5 padding. At scale 1 in the sparse tier that is 10.4 + 8.6 + 1.5 =
                // 20.5.
                float nameRowH = nameFont + 2.2f;
                float subRowH = string.IsNullOrEmpty(sub) ? 0f : subFont + 2f;
                float labelH = nameRowH + subRowH + 1.5f;

                var labelObj = new GameObject("LabelGroup", typeof(RectTransform), typeof(CanvasGroup));
                labelObj.transform.SetParent(moonObj.transform, false);
                RectTransform labelRect = labelObj.GetComponent<RectTransform>();
                // The label group is centred just below the planet: for a 21-unit planet and a
                // 20.5-unit label it sits at y = -(10.5 + 10.25 + 1.5) = -22.25.
                labelRect.anchoredPosition = new Vector2(0f, -(size * 0.5f + labelH * 0.5f + 1.5f));
                labelRect.sizeDelta = new Vector2(labelWidth, labelH);
                CanvasGroup labelGroup = labelObj.GetComponent<CanvasGroup>();
                // The label is invisible on secondary sites, and also when overview labels are
                // hidden, unless the moon is the company, whose label always stays visible.
                labelGroup.alpha = isSecondarySite || hideLabels && !moon.IsCompany ? 0f : 1f;

                var nameRow = new GameObject("NameRow", typeof(RectTransform));
                nameRow.transform.SetParent(labelObj.transform, false);
                RectTransform nameRect = nameRow.GetComponent<RectTransform>();
                nameRect.anchorMin = new Vector2(0f, 1f);
                nameRect.anchorMax = new Vector2(1f, 1f);
                // The name row is anchored to the top edge of the label box with 1.5 units of side
                // inset. The sub row below is anchored to the bottom edge, so the two rows never
                // overlap.
                nameRect.offsetMin = new Vector2(1.5f, -nameRowH - 0.5f);
                nameRect.offsetMax = new Vector2(-1.5f, -0.5f);
                TextMeshProUGUI nameText = AddTmpChild(nameRow, label, nameFont, TextAlignmentOptions.Center, labelColor);
                nameText.fontStyle = moon.IsCompany ? FontStyles.Bold : FontStyles.Normal;
                Outline(nameText);
                nameText.enableWordWrapping = false;
                nameText.enableAutoSizing = true;
                // The name shrinks by up to 2 points to fit before the ellipsis applies, but never
                // below 5.4.
                nameText.fontSizeMin = Mathf.Max(5.4f, nameFont - 2f);
                nameText.fontSizeMax = nameFont;
                nameText.overflowMode = TextOverflowModes.Ellipsis;

                if (!string.IsNullOrEmpty(sub))
                {
                    var subRow = new GameObject("SubRow", typeof(RectTransform));
                    subRow.transform.SetParent(labelObj.transform, false);
                    RectTransform subRect = subRow.GetComponent<RectTransform>();
                    subRect.anchorMin = new Vector2(0f, 0f);
                    subRect.anchorMax = new Vector2(1f, 0f);
                    subRect.offsetMin = new Vector2(1.5f, 0.5f);
                    subRect.offsetMax = new Vector2(-1.5f, subRowH + 0.5f);
                    TextMeshProUGUI subText = AddTmpChild(subRow, sub, subFont, TextAlignmentOptions.Center, subColor);
                    Outline(subText);
                    subText.enableWordWrapping = false;
                    subText.overflowMode = TextOverflowModes.Ellipsis;
                }

                // The widget keeps every piece later code animates or hides, plus its geometry:
                // orbit radius, planet size and label height.
                _widgets.Add(new PlanetWidget
                {
                    Entry = moon,
                    Root = moonRect,
                    Group = moonGroup,
                    LabelGroup = labelGroup,
                    PlanetImage = planet,
                    ReticleImage = reticle,
                    ShipImage = ship,
                    OrbitRadius = orbitRadius,
                    LabelRect = labelRect,
                    PlanetSize = size,
                    LabelH = labelH,
                    WeatherImage = weatherImage,
                    Phase = (StarMapArt.StableHash(moon.ShortName) & 255) / 40f,
                    IsSecondarySite = isSecondarySite,
                    PrimaryHostIdx = hostIdx,
                    SitePinImages = pinImages,
                    SitePinMoonIndices = pinMoonIndices
                });
            }

            // The vector layer draws from the new layout and the planet radius. Marking its
            // vertices dirty makes the UI rebuild its mesh with them.
            _vectorLayer.Layout = _layout;
            _vectorLayer.AccentColor = _accent;
            _vectorLayer.PlanetRadius = planetSize * 0.5f;
            _vectorLayer.SetVerticesDirty();

            // Page boxes are computed from the same viewport size and label band used by the
            // layout, then the page, dock and side-list state is refreshed against the new
            // widgets.
            ComputePageBoxes(vpW, vpH, labelBand);
            RefreshPageSets();
            RefreshGordionDock();
            UpdateSideListVisibility();

            // Newly created objects get their layer from their own defaults, so the whole tree is
            // moved onto the attached parent's layer so it renders with it.
            if (_attachedParent != null)
                SetLayerRecursive(_rootObj, _attachedParent.gameObject.layer);
        }

        /// <summary>
        /// Rewrites the header, legend and tab bar text from the current catalog and navigation
        /// state. It reads _layout.Systems and _moons, so it relies on RebuildMapLayout having run
        /// for the current state.
        /// </summary>
        private void RefreshHeaderAndTabs()
        {
            if (_headerLeftText != null)
            {
                // Company moons are left out of both counts. Open counts unlocked moons, so 9
                // routes with 4 locked give "5/9 OPEN".
                int total = 0;
                int open = 0;
                foreach (StarMapMoon moon in _allMoons)
                {
                    if (moon.IsCompany)
                        continue;
                    total++;
                    if (!moon.IsLocked)
                        open++;
                }

                // The classic preset adds no tag; any other preset appends its enum name in upper
                // case inside brackets.
                string preset = StarMap.ActivePreset == StarMapMode.Classic
                    ? ""
                    : " [" + StarMap.ActivePreset.ToString().ToUpperInvariant() + "]";
                string clearSkies = StarMapCatalog.ActiveClearSkiesDays > 0
                    ? $"  ·  CLEAR SKIES ({StarMapCatalog.ActiveClearSkiesDays}d)"
                    : "";
                // Without tier progression the header shows only the total, since no moons can be
                // locked behind tiers.
                string counts = StarMapCatalog.HasTierProgression ? $"{open}/{total} OPEN" : $"{total} MOONS";

                string scope = "";
                // System navigation takes priority for the scope text, adding the body after a "›"
                // when one is selected. Otherwise a sector page's full label is shown, but only
                // when a specific page is active and its index is in range.
                if (HasSystemNav && ActiveSystem != null)
                {
                    scope = "  ·  " + ActiveSystem.Name.ToUpperInvariant();
                    if (ActiveNavBody != null)
                        scope = scope + " › " + ActiveNavBody.Label.ToUpperInvariant();
                }
                else if (!IsCurrentPageAll && _activePageIdx >= 0 && _activePageIdx < _pages.Count)
                {
                    scope = "  ·  " + _pages[_activePageIdx].FullLabel;
                }

                _headerLeftText.text = "STAR MAP" + preset + "  ·  " + counts + scope + clearSkies;
            }

            if (_legendText != null)
            {
                // The legend reads entries 0 to 4 of DefaultTierColors, so that array must hold at
                // least five colours. The same five colours are labelled as tiers or as price
                // bands depending on tier progression.
                Color[] tierColors = StarMapCatalog.DefaultTierColors;
                string c0 = ColorUtility.ToHtmlStringRGB(tierColors[0]);
                string c1 = ColorUtility.ToHtmlStringRGB(tierColors[1]);
                string c2 = ColorUtility.ToHtmlStringRGB(tierColors[2]);
                string c3 = ColorUtility.ToHtmlStringRGB(tierColors[3]);
                string c4 = ColorUtility.ToHtmlStringRGB(tierColors[4]);
                _legendText.text = StarMapCatalog.HasTierProgression
                    ? $"<color=#{c0}>■OPEN</color> <color=#{c1}>■T1</color> <color=#{c2}>■T2</color> <color=#{c3}>■T3</color> <color=#{c4}>■T4</color>"
                    : $"<color=#{c0}>■FREE</color> <color=#{c1}>■LOW</color> <color=#{c2}>■PAID</color> <color=#{c3}>■HIGH</color> <color=#{c4}>■MAX</color>";
            }

            if (_tabBarText != null)
            {
                var sb = new StringBuilder();
                // The active tab is drawn in the accent colour lifted 25 percent toward white and
                // in bold brackets; inactive tabs use their own system or page colour.
                string highlight = ColorUtility.ToHtmlStringRGB(Color.Lerp(_accent, Color.white, 0.25f));

                if (HasSystemNav)
                {
                    List<StarMapSystemInfo> systems = _layout.Systems;
                    // At body level or any deeper level in NavLevel order, the tab bar becomes a
                    // breadcrumb instead of a list of systems. This needs both an active system
                    // and an active body; without them it falls back to the system list.
                    if (_navLevel >= NavLevel.Body && ActiveSystem != null && ActiveNavBody != null)
                    {
                        StarMapSystemInfo system = ActiveSystem;
                        StarMapNavBody body = ActiveNavBody;
                        string systemHex = ColorUtility.ToHtmlStringRGB(system.Color);
                        string systemLabel = ShortenTabLabel(system.Name);

                        if (_navLevel == NavLevel.Body)
                        {
                            // The counter is 1-based: _navBodyIdx 0 in a system with 3 bodies
                            // shows "(1/3)".
                            sb.Append($"<color=#789A82>NAV:</color>  ALL  ›  <color=#{systemHex}>{systemLabel}</color>  ›  <color=#{highlight}><b>[ {body.Label.ToUpperInvariant()} ]</b></color>  <color=#789A82>({_navBodyIdx + 1}/{system.Bodies.Count})</color>");
                        }
                        else
                        {
                            string childLabel = "MOON";
                            // The child label falls back to "MOON" when the child index or the
                            // moon index it points to is out of range. A locked moon is masked
                            // just as on the map labels.
                            if (_navChildIdx >= 0 && _navChildIdx < body.ChildMoons.Count)
                            {
                                int moonIdx = body.ChildMoons[_navChildIdx];
                                if (moonIdx >= 0 && moonIdx < _moons.Count)
                                {
                                    childLabel = _moons[moonIdx].IsLocked && StarMap.MaskLockedNames
                                        ? "??. ?????"
                                        : _moons[moonIdx].ShortName.ToUpperInvariant();
                                }
                            }
                            sb.Append($"<color=#789A82>NAV:</color>  <color=#{systemHex}>{systemLabel}</color>  ›  {body.Label.ToUpperInvariant()}  ›  <color=#{highlight}><b>[ {childLabel} ]</b></color>  <color=#789A82>({_navChildIdx + 1}/{body.ChildMoons.Count})</color>");
                        }
                    }
                    else
                    {
                        // The ALL tab counts every non-company moon across all systems, matching
                        // the header's total.
                        int moonTotal = 0;
                        foreach (StarMapMoon moon in _allMoons)
                        {
                            if (!moon.IsCompany)
                                moonTotal++;
                        }

                        sb.Append("<color=#789A82>←/→ SYSTEM:</color>  ");
                        if (_navLevel == NavLevel.All)
                            sb.Append($"<color=#{highlight}><b>[ ALL ({moonTotal}) ]</b></color>");
                        else
                            sb.Append("<color=#" + ColorUtility.ToHtmlStringRGB(_accent) + ">ALL</color>");

                        // Each system is separated by a dot. The selected system is highlighted
                        // only at System level and shows its AllMoons count, company moons
                        // included, unlike the ALL total.
                        for (int s = 0; s < systems.Count; s++)
                        {
                            StarMapSystemInfo system = systems[s];
                            string systemHex = ColorUtility.ToHtmlStringRGB(system.Color);
                            string systemLabel = ShortenTabLabel(system.Name);
                            sb.Append("  ·  ");
                            if (_navLevel == NavLevel.System && s == _navSystemIdx)
                                sb.Append($"<color=#{highlight}><b>[ {systemLabel} ({system.AllMoons.Count}) ]</b></color>");
                            else
                                sb.Append("<color=#" + systemHex + ">" + systemLabel + "</color>");
                        }
                    }
                    _tabBarText.text = sb.ToString();
                }
                else if (_pages.Count > 1)
                {
                    // Sector tabs list every page with its non-company moon count on the active
                    // one. When there is one page or none and no system navigation, the tab bar
                    // text is not rewritten here.
                    sb.Append("<color=#789A82>←/→ SECTOR:</color>  ");
                    for (int p = 0; p < _pages.Count; p++)
                    {
                        SectorPage page = _pages[p];
                        int pageMoons = 0;
                        foreach (StarMapMoon moon in page.Moons)
                        {
                            if (!moon.IsCompany)
                                pageMoons++;
                        }

                        string pageHex = ColorUtility.ToHtmlStringRGB(page.Color);
                        if (p == _activePageIdx)
                            sb.Append($"<color=#{highlight}><b>[ {page.ShortLabel} ({pageMoons}) ]</b></color>");
                        else
                            sb.Append("<color=#" + pageHex + ">" + page.ShortLabel + "</color>");

                        if (p < _pages.Count - 1)
                            sb.Append("  ·  ");
                    }
                    _tabBarText.text = sb.ToString();
                }
            }

            // After the text changes, the hint bar, side list and dock are refreshed so they match
            // the same navigation state.
            UpdateHintBar();
            RefreshSideList();
            RefreshGordionDock();
        }
    }
}
