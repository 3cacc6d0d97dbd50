/*
 * Builds the star map's overlay and briefing and provides the shared uGUI and TextMeshPro helpers
 * they are made from: panels, stretched text children, thin rules and corner brackets. Every element
 * these helpers create has raycasts turned off, so none of them catch pointer input. The builder
 * stores references to the briefing texts and images in fields so they can be changed later. The
 * fields below also hold the map's moon lists, sector pages, widgets, focus and navigation indices
 * and camera values. BuildMoonEntry turns one moon into a rich-text side-list row, choosing its
 * prefix, colour, price and weather icon.
 */
namespace ZenlaVex;

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

internal sealed partial class StarMapUi : MonoBehaviour
{
    /// <summary>
    /// Builds the whole overlay under parent and leaves its root inactive. An accent frame shows as
    /// a 1-unit border round a dark fill that holds the rest: the 20-unit header and the tab bar
    /// down to 34 at the top, the 20-unit bottom bar, the side list up to SideBarWidthAnchor with
    /// its header, row pool and Gordion dock, the map viewport beside it, the corner badge and the
    /// briefing. RebuildMapLayout later moves the side list and viewport edges to fit the bars.
    /// </summary>
    private void BuildTerminalUi(Transform parent)
    {
        // A child placed by anchors and offsets, with no graphic of its own.
        GameObject Box(Transform boxParent, string name, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(boxParent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.offsetMin = oMin;
            rt.offsetMax = oMax;
            return go;
        }
        GameObject Stretched(Transform boxParent, string name) =>
            Box(boxParent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

        // One line of text that shrinks to 70% of its size, then ends in an ellipsis, rather than
        // wrapping.
        TextMeshProUGUI Line(GameObject box, string text, float size, TextAlignmentOptions align, Color color)
        {
            TextMeshProUGUI t = AddTmpChild(box, text, size, align, color);
            t.enableWordWrapping = false;
            t.enableAutoSizing = true;
            t.fontSizeMin = size * 0.7f;
            t.fontSizeMax = size;
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        // A square icon centred at pos from its anchor.
        Image Icon(Transform iconParent, Vector2 anchor, Vector2 pos, float size)
        {
            GameObject go = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(iconParent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(size, size);
            Image im = go.GetComponent<Image>();
            im.preserveAspect = true;
            im.raycastTarget = false;
            return im;
        }

        // A seller row of the dock: the planet on the left, its name over its note beside it.
        void DockRow(GameObject row, out Image icon, out TextMeshProUGUI title, out TextMeshProUGUI sub)
        {
            icon = Icon(row.transform, new Vector2(0f, 0.5f), new Vector2(12f, 0f), 19f);
            title = Line(Box(row.transform, "Title", new Vector2(0f, 0.5f), Vector2.one, new Vector2(23f, 0f), new Vector2(-2f, -1f)),
                "", 7.4f, TextAlignmentOptions.MidlineLeft, Color.white);
            title.fontStyle = FontStyles.Bold;
            sub = Line(Box(row.transform, "Sub", Vector2.zero, new Vector2(1f, 0.5f), new Vector2(23f, 1f), new Vector2(-2f, 0f)),
                "", 6.2f, TextAlignmentOptions.MidlineLeft, new Color(0.49f, 1f, 0.62f));
        }

        _rootObj = Stretched(parent, "ZenlaVexStarMap");
        _rootGroup = _rootObj.AddComponent<CanvasGroup>();
        GameObject frame = CreateRectPanel(_rootObj.transform, "Frame", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, _accent);
        _frameBorder = frame.GetComponent<Image>();
        GameObject fillObj = CreateRectPanel(frame.transform, "Fill", Vector2.zero, Vector2.one, Vector2.one, -Vector2.one, _bgDark);
        _frameFill = fillObj.GetComponent<Image>();
        Transform fill = fillObj.transform;
        // Added after the fill, so the brackets draw over its corners.
        AddCornerBrackets(frame.transform);

        // ── Header (title left, tier legend right) and tab bar ────────────────
        _topBarObj = Box(fill, "TopBar", new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -20f), Vector2.zero);
        _topRule = AddThinRule(_topBarObj.transform, false, _accent);
        _headerLeftText = Line(Box(_topBarObj.transform, "Header", Vector2.zero, new Vector2(0.66f, 1f), new Vector2(4f, 0f), Vector2.zero),
            "STAR MAP", 9f, TextAlignmentOptions.MidlineLeft, _accent);
        _headerLeftText.fontStyle = FontStyles.Bold;
        _legendText = Line(Box(_topBarObj.transform, "Legend", new Vector2(0.66f, 0f), Vector2.one, Vector2.zero, new Vector2(-4f, 0f)),
            "", 7f, TextAlignmentOptions.MidlineRight, Color.white);
        _tabBarObj = Box(fill, "TabBar", new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -34f), new Vector2(0f, -20f));
        _tabRule = AddThinRule(_tabBarObj.transform, false, _accent);
        _tabBarText = Line(_tabBarObj, "", 7f, TextAlignmentOptions.MidlineLeft, Color.white);

        // ── Side list: a rule on its right edge, header, row pool, Gordion dock ──
        _sideListObj = Box(fill, "SideList", Vector2.zero, new Vector2(SideBarWidthAnchor, 1f),
            new Vector2(0f, 20f), new Vector2(0f, -34f));
        _sideListRule = CreateRectPanel(_sideListObj.transform, "Rule", new Vector2(1f, 0f), Vector2.one,
            new Vector2(-1.2f, 0f), Vector2.zero, _accent).GetComponent<Image>();
        _sideListHeader = Line(Box(_sideListObj.transform, "Header", new Vector2(0f, 1f), Vector2.one,
            new Vector2(3f, -13f), new Vector2(-3f, -1f)), "MOONS", 7.4f, TextAlignmentOptions.MidlineLeft, _accent);
        _sideListHeader.fontStyle = FontStyles.Bold;
        // The rows split the space under the header evenly; RefreshGordionDock raises its bottom
        // edge above the dock.
        _sideRowsRect = Box(_sideListObj.transform, "Rows", Vector2.zero, Vector2.one,
            new Vector2(3f, 3f), new Vector2(-3f, -14f)).GetComponent<RectTransform>();
        for (int i = 0; i < SideRowPoolCount; i++)
        {
            GameObject rowObj = CreateRectPanel(_sideRowsRect, "Row", new Vector2(0f, 1f - (i + 1f) / SideRowPoolCount),
                new Vector2(1f, 1f - (float)i / SideRowPoolCount), Vector2.zero, Vector2.zero, Color.clear);
            TextMeshProUGUI label = Line(rowObj, "", 8.2f, TextAlignmentOptions.MidlineLeft, Color.white);
            // The weather icon spans 1.5 to 11.5 units in from the right, inside the 14-unit inset
            // BindSideRow gives the label when an icon shows.
            _sideRows.Add(new SideRowWidget
            {
                Root = rowObj,
                BgImage = rowObj.GetComponent<Image>(),
                LabelText = label,
                LabelRect = label.rectTransform,
                WeatherIcon = Icon(rowObj.transform, new Vector2(1f, 0.5f), new Vector2(-6.5f, 0f), 10f)
            });
        }
        // The dock's bottom edge sits 1 unit up and RefreshGordionDock sets its top: 29 with one
        // seller, 52 with two, when the second row at its bottom shows too.
        _gordionDockObj = CreateRectPanel(_sideListObj.transform, "GordionDock", Vector2.zero, new Vector2(1f, 0f),
            new Vector2(1f, 1f), new Vector2(-1f, 29f), new Color(0f, 0f, 0f, 0.35f));
        _gordionDockRect = _gordionDockObj.GetComponent<RectTransform>();
        _gordionDockRule = AddThinRule(_gordionDockObj.transform, true, _accent);
        DockRow(Box(_gordionDockObj.transform, "Seller", new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -27f), Vector2.zero),
            out _gordionDockIcon, out _gordionDockTitle, out _gordionDockSub);
        _sell2RowObj = Box(_gordionDockObj.transform, "Seller2", Vector2.zero, new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(0f, 24f));
        DockRow(_sell2RowObj, out _sell2Icon, out _sell2Title, out _sell2Sub);

        // ── Map viewport, clipped because the camera scales and moves the world inside ──
        _mapViewportObj = Box(fill, "MapViewport", new Vector2(SideBarWidthAnchor, 0f), Vector2.one,
            new Vector2(0f, 20f), new Vector2(0f, -34f));
        _mapViewportObj.AddComponent<RectMask2D>();
        _viewportRect = _mapViewportObj.GetComponent<RectTransform>();
        _starfieldImg = Stretched(_viewportRect, "Starfield").AddComponent<RawImage>();
        _starfieldImg.texture = StarMapArt.GetStarfieldTexture();
        _starfieldImg.color = new Color(1f, 1f, 1f, 0.5f);
        _starfieldImg.raycastTarget = false;
        // The world is centred in the viewport, as layout positions are, and RebuildMapLayout sizes
        // it. Its layers fill it, back to front: lines, bodies, sector tags, moons.
        _mapWorldRect = Box(_viewportRect, "MapWorld", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero, Vector2.zero).GetComponent<RectTransform>();
        _vectorLayer = Stretched(_mapWorldRect, "Lines").AddComponent<StarMapVectorLayer>();
        _vectorLayer.raycastTarget = false;
        _bodiesParent = Stretched(_mapWorldRect, "Bodies").GetComponent<RectTransform>();
        _auxLabelsParent = Stretched(_mapWorldRect, "Labels").GetComponent<RectTransform>();
        _nodesParent = Stretched(_mapWorldRect, "Moons").GetComponent<RectTransform>();
        // The closeup box takes the right of the viewport, where the camera leaves room beside the
        // focused moon.
        _closeupBox = CreateRectPanel(_viewportRect, "Closeup", new Vector2(0.6f, 0f), Vector2.one,
            new Vector2(0f, 6f), new Vector2(-6f, -6f), _accent);
        _closeupBorder = _closeupBox.GetComponent<Image>();
        GameObject closeupFill = CreateRectPanel(_closeupBox.transform, "Fill", Vector2.zero, Vector2.one, Vector2.one, -Vector2.one,
            new Color(0.008f, 0.015f, 0.011f, 0.94f));
        _closeupTitle = Line(Box(closeupFill.transform, "Title", new Vector2(0f, 1f), Vector2.one,
            new Vector2(4f, -15f), new Vector2(-4f, -2f)), "", 8f, TextAlignmentOptions.MidlineLeft, Color.white);
        _closeupTitle.fontStyle = FontStyles.Bold;
        _closeupBody = AddTmpChild(Box(closeupFill.transform, "Body", Vector2.zero, Vector2.one, new Vector2(4f, 4f), new Vector2(-4f, -17f)),
            "", 6.8f, TextAlignmentOptions.TopLeft, new Color(0.88f, 0.96f, 0.9f));
        _closeupBody.enableAutoSizing = true;
        _closeupBody.fontSizeMin = 5f;
        _closeupBody.fontSizeMax = 6.8f;
        _closeupBox.SetActive(false);
        // The 4-texel scanline tile repeats 64 times down the viewport, over everything in it.
        _scanlineImg = Stretched(_viewportRect, "Scanlines").AddComponent<RawImage>();
        _scanlineImg.texture = StarMapArt.GetScanlineTexture();
        _scanlineImg.uvRect = new Rect(0f, 0f, 1f, 64f);
        _scanlineImg.raycastTarget = false;

        // ── Corner badge over the map's lower left, shown while the side list is hidden ──
        _gordionCornerObj = CreateRectPanel(fill, "GordionCorner", Vector2.zero, Vector2.zero,
            new Vector2(4f, 23f), new Vector2(124f, 49f), _accent);
        _gordionCornerBorder = _gordionCornerObj.GetComponent<Image>();
        GameObject cornerFill = CreateRectPanel(_gordionCornerObj.transform, "Fill", Vector2.zero, Vector2.one, Vector2.one, -Vector2.one,
            new Color(0.008f, 0.015f, 0.011f, 0.94f));
        _gordionCornerIcon = Icon(cornerFill.transform, new Vector2(0f, 0.5f), new Vector2(12f, 0f), 18f);
        _gordionCornerText = Line(Box(cornerFill.transform, "Text", Vector2.zero, Vector2.one, new Vector2(22f, 1f), new Vector2(-2f, -1f)),
            "", 6.4f, TextAlignmentOptions.MidlineLeft, Color.white);
        _gordionCornerObj.SetActive(false);

        // ── Bottom bar (prompt left, key hint right) and the briefing between the bars ──
        _botBarObj = Box(fill, "BottomBar", Vector2.zero, new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 20f));
        _botRule = AddThinRule(_botBarObj.transform, true, _accent);
        _promptText = Line(Box(_botBarObj.transform, "Prompt", Vector2.zero, new Vector2(0.4f, 1f), new Vector2(4f, 0f), Vector2.zero),
            "> STANDBY", 8.5f, TextAlignmentOptions.MidlineLeft, _accent);
        _promptText.fontStyle = FontStyles.Bold;
        _hintText = Line(Box(_botBarObj.transform, "Hint", new Vector2(0.4f, 0f), Vector2.one, Vector2.zero, new Vector2(-4f, 0f)),
            "", 6.6f, TextAlignmentOptions.MidlineRight, new Color(0.6f, 0.78f, 0.66f, 0.95f));
        BuildBriefingPanel(fill);
        _rootObj.SetActive(false);
    }

    /// <summary>
    /// Lays out the whole briefing under fillParent. An information pane on the left covers 0–58%
    /// of the width and a showcase on the right covers 58–100%. Every child is placed with anchors
    /// and offsets, so the layout scales with the parent. The root is left inactive at the end.
    /// </summary>
    private void BuildBriefingPanel(Transform fillParent)
    {
        // The offsets inset the root 20 units from the top and bottom while keeping the full width
        // of the parent.
        _briefingRoot = CreateRectPanel(fillParent, "MoonBriefing", Vector2.zero, Vector2.one,
            new Vector2(0f, 20f), new Vector2(0f, -20f), new Color(0.012f, 0.022f, 0.016f, 1f));

        GameObject stars = new GameObject("BriefingStars", typeof(RectTransform), typeof(RawImage));
        stars.transform.SetParent(_briefingRoot.transform, false);
        StretchRect(stars.GetComponent<RectTransform>(), 0f, 0f);
        RawImage starImg = stars.GetComponent<RawImage>();
        starImg.texture = StarMapArt.GetStarfieldTexture();
        // UVs reach past 1, so the starfield covers the panel 2.2 times across and 1.5 times up.
        // How it looks depends on the texture's wrap mode.
        starImg.uvRect = new Rect(0f, 0f, 2.2f, 1.5f);
        starImg.color = new Color(1f, 1f, 1f, 0.42f);
        // The starfield sits behind everything and must not swallow clicks.
        starImg.raycastTarget = false;

        // ── 1. Left information pane (58%) ────────────────────────────────────
        GameObject infoPane = CreateRectPanel(_briefingRoot.transform, "InfoPane",
            new Vector2(0f, 0f), new Vector2(0.58f, 1f),
            new Vector2(8f, 8f), new Vector2(-4f, -8f), new Color(0.018f, 0.036f, 0.025f, 0.88f));

        // Moon name (top left, max 62% wide)
        GameObject nameObj = new GameObject("MoonTitle", typeof(RectTransform));
        nameObj.transform.SetParent(infoPane.transform, false);
        RectTransform nameRt = nameObj.GetComponent<RectTransform>();
        nameRt.anchorMin = new Vector2(0f, 1f);
        // The title ends at 62% of the pane width, which is exactly where the status pill begins.
        // The two share the header row without overlapping.
        nameRt.anchorMax = new Vector2(0.62f, 1f);
        // Together with offsetMax this makes a strip from 4 to 24 units below the top edge, so it
        // is 20 units tall.
        nameRt.offsetMin = new Vector2(8f, -24f);
        nameRt.offsetMax = new Vector2(-2f, -4f);
        _briefingNameText = AddTmpChild(nameObj, "MOON", 12.5f, TextAlignmentOptions.MidlineLeft, Color.white);
        _briefingNameText.fontStyle = FontStyles.Bold;
        _briefingNameText.enableWordWrapping = false;
        // Wrapping is off, so a long moon name shrinks between 8 and 12.5 points instead of
        // breaking onto a second line.
        _briefingNameText.enableAutoSizing = true;
        _briefingNameText.fontSizeMin = 8f;
        _briefingNameText.fontSizeMax = 12.5f;

        // Status badge pill (parallel to the moon name on the right)
        GameObject statusObj = CreateRectPanel(infoPane.transform, "StatusPill",
            new Vector2(0.62f, 1f), new Vector2(1f, 1f),
            new Vector2(2f, -22f), new Vector2(-6f, -5f),
            new Color(0.1f, 0.36f, 0.2f, 0.95f));
        // The pill's Image is kept so its background colour can be changed apart from the text.
        _briefingStatusBg = statusObj.GetComponent<Image>();
        // The pill spans 5 to 22 units below the top edge, which keeps it inside the 24-unit title
        // strip.
        _briefingStatusText = AddTmpChild(statusObj, "READY", 7.2f, TextAlignmentOptions.Center, Color.white);
        _briefingStatusText.fontStyle = FontStyles.Bold;
        _briefingStatusText.enableWordWrapping = false;
        _briefingStatusText.enableAutoSizing = true;
        _briefingStatusText.fontSizeMin = 5.4f;
        _briefingStatusText.fontSizeMax = 7.4f;

        // Divider line under header
        GameObject divObj = new GameObject("TitleRule", typeof(RectTransform), typeof(Image));
        divObj.transform.SetParent(infoPane.transform, false);
        RectTransform divRt = divObj.GetComponent<RectTransform>();
        divRt.anchorMin = new Vector2(0f, 1f);
        divRt.anchorMax = new Vector2(1f, 1f);
        // The rule is 1 unit tall, from 26 to 27 units below the top. That places it just under
        // the header strip, which ends at 24.
        divRt.offsetMin = new Vector2(6f, -27f);
        divRt.offsetMax = new Vector2(-6f, -26f);
        _briefingDivider = divObj.GetComponent<Image>();
        // The rule uses the accent hue at 42% alpha.
        _briefingDivider.color = new Color(_accent.r, _accent.g, _accent.b, 0.42f);
        _briefingDivider.raycastTarget = false;

        GameObject bodyObj = new GameObject("InfoBody", typeof(RectTransform));
        bodyObj.transform.SetParent(infoPane.transform, false);
        RectTransform bodyRt = bodyObj.GetComponent<RectTransform>();
        bodyRt.anchorMin = new Vector2(0f, 0f);
        bodyRt.anchorMax = new Vector2(1f, 1f);
        bodyRt.offsetMin = new Vector2(8f, 6f);
        // The top offset of -30 starts the body text below the divider at 27. The bottom and side
        // insets of 6 and 8 keep it off the pane border.
        bodyRt.offsetMax = new Vector2(-8f, -30f);
        _briefingInfoBody = AddTmpChild(bodyObj, "", 8f, TextAlignmentOptions.TopLeft, new Color(0.88f, 0.96f, 0.9f));
        _briefingInfoBody.enableWordWrapping = true;
        _briefingInfoBody.enableAutoSizing = true;
        // This text wraps and auto-sizes down to 5.8 points, so longer briefings get smaller
        // rather than overflowing the pane.
        _briefingInfoBody.fontSizeMin = 5.8f;
        _briefingInfoBody.fontSizeMax = 8.2f;
        _briefingInfoBody.lineSpacing = 5f;

        // ── 2. Right Showcase pane (42%) ──────────────────────────────────────
        GameObject showcasePane = CreateRectPanel(_briefingRoot.transform, "ShowcaseBorder",
            new Vector2(0.58f, 0f), new Vector2(1f, 1f),
            new Vector2(4f, 8f), new Vector2(-8f, -8f),
            new Color(_accent.r, _accent.g, _accent.b, 0.5f));
        // The outer panel is filled with the accent colour. The fill inset 1.4 units inside it
        // leaves the accent showing as a 1.4-unit frame. This Image is that frame.
        _briefingShowcaseBorder = showcasePane.GetComponent<Image>();

        // Its near-opaque dark colour covers the accent everywhere except the 1.4-unit border.
        GameObject showcaseFill = CreateRectPanel(showcasePane.transform, "ShowcaseFill",
            new Vector2(0f, 0f), new Vector2(1f, 1f),
            new Vector2(1.4f, 1.4f), new Vector2(-1.4f, -1.4f),
            new Color(0.008f, 0.015f, 0.011f, 0.96f));

        // Weather Badge (top of showcase)
        GameObject weatherBadge = new GameObject("WeatherBadge", typeof(RectTransform));
        weatherBadge.transform.SetParent(showcaseFill.transform, false);
        RectTransform weatherRt = weatherBadge.GetComponent<RectTransform>();
        weatherRt.anchorMin = new Vector2(0f, 1f);
        weatherRt.anchorMax = new Vector2(1f, 1f);
        weatherRt.offsetMin = new Vector2(6f, -22f);
        weatherRt.offsetMax = new Vector2(-6f, -4f);

        GameObject wIconObj = new GameObject("WeatherIcon", typeof(RectTransform), typeof(Image));
        wIconObj.transform.SetParent(weatherBadge.transform, false);
        RectTransform wIconRt = wIconObj.GetComponent<RectTransform>();
        wIconRt.anchorMin = new Vector2(1f, 0.5f);
        wIconRt.anchorMax = new Vector2(1f, 0.5f);
        // With the anchor on the right edge and a 16-unit width, the icon spans 2 to 18 units in
        // from the right side of the badge.
        wIconRt.anchoredPosition = new Vector2(-10f, 0f);
        wIconRt.sizeDelta = new Vector2(16f, 16f);
        _briefingWeatherIcon = wIconObj.GetComponent<Image>();
        _briefingWeatherIcon.raycastTarget = false;

        GameObject wTextObj = new GameObject("WeatherText", typeof(RectTransform));
        wTextObj.transform.SetParent(weatherBadge.transform, false);
        RectTransform wTextRt = wTextObj.GetComponent<RectTransform>();
        wTextRt.anchorMin = new Vector2(0f, 0f);
        wTextRt.anchorMax = new Vector2(1f, 1f);
        wTextRt.offsetMin = new Vector2(2f, 0f);
        // The 22-unit right inset stops the right-aligned weather text just left of the icon,
        // which ends 18 units in.
        wTextRt.offsetMax = new Vector2(-22f, 0f);
        _briefingWeatherText = AddTmpChild(wTextObj, "CLEAR", 7.6f, TextAlignmentOptions.MidlineRight, Color.white);
        _briefingWeatherText.fontStyle = FontStyles.Bold;
        _briefingWeatherText.enableWordWrapping = false;

        // Center Reticle
        GameObject reticleObj = new GameObject("BigReticle", typeof(RectTransform), typeof(Image));
        reticleObj.transform.SetParent(showcaseFill.transform, false);
        RectTransform reticleRt = reticleObj.GetComponent<RectTransform>();
        reticleRt.anchorMin = new Vector2(0.5f, 0.5f);
        reticleRt.anchorMax = new Vector2(0.5f, 0.5f);
        reticleRt.anchoredPosition = new Vector2(0f, 4f);
        // Both the 114-unit reticle and the 96-unit planet are centred at (0, 4). The planet
        // therefore sits inside the reticle, leaving a 9-unit ring on each side.
        reticleRt.sizeDelta = new Vector2(114f, 114f);
        _briefingReticleImg = reticleObj.GetComponent<Image>();
        _briefingReticleImg.sprite = StarMapArt.GetReticleSprite();
        _briefingReticleImg.raycastTarget = false;

        // Center Planet Render (texture) centered on reticle
        GameObject planetObj = new GameObject("BigPlanet", typeof(RectTransform), typeof(Image));
        planetObj.transform.SetParent(showcaseFill.transform, false);
        _briefingPlanetRt = planetObj.GetComponent<RectTransform>();
        _briefingPlanetRt.anchorMin = new Vector2(0.5f, 0.5f);
        _briefingPlanetRt.anchorMax = new Vector2(0.5f, 0.5f);
        _briefingPlanetRt.anchoredPosition = new Vector2(0f, 4f);
        _briefingPlanetRt.sizeDelta = new Vector2(96f, 96f);
        _briefingPlanetImg = planetObj.GetComponent<Image>();
        // Keeps non-square planet sprites from being stretched into the 96×96 box.
        _briefingPlanetImg.preserveAspect = true;
        _briefingPlanetImg.raycastTarget = false;

        // Footer label at the bottom of showcase
        GameObject footerObj = new GameObject("ShowcaseFooter", typeof(RectTransform));
        footerObj.transform.SetParent(showcaseFill.transform, false);
        RectTransform footerRt = footerObj.GetComponent<RectTransform>();
        footerRt.anchorMin = new Vector2(0f, 0f);
        footerRt.anchorMax = new Vector2(1f, 0f);
        footerRt.offsetMin = new Vector2(4f, 4f);
        // The footer is 14 units tall and sits 4 to 18 units above the bottom of the showcase.
        footerRt.offsetMax = new Vector2(-4f, 18f);
        _briefingFooterText = AddTmpChild(footerObj, "ORBITAL SCAN", 6.8f, TextAlignmentOptions.Center, new Color(0.7f, 0.88f, 0.76f, 0.9f));
        _briefingFooterText.fontStyle = FontStyles.Bold;
        _briefingFooterText.enableWordWrapping = false;
        _briefingFooterText.enableAutoSizing = true;
        _briefingFooterText.fontSizeMin = 5.4f;
        _briefingFooterText.fontSizeMax = 7f;

        // The panel stays hidden until something activates _briefingRoot.
        _briefingRoot.SetActive(false);
    }

    /// <summary>
    /// Puts an L-shaped bracket in each corner of frameParent. Each bracket is made of a 12×2.4
    /// horizontal bar and a 2.4×12 vertical bar. Each bar's anchor equals its pivot, so a zero
    /// anchoredPosition makes it sit flush in its corner. Every call adds eight more Images to
    /// _cornerBrackets.
    /// </summary>
    private void AddCornerBrackets(Transform frameParent)
    {
        void AddBar(Vector2 anchor, Vector2 pivot, Vector2 size)
        {
            GameObject bar = new GameObject("Corner", typeof(RectTransform), typeof(Image));
            bar.transform.SetParent(frameParent, false);
            RectTransform rt = bar.GetComponent<RectTransform>();
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = size;
            Image img = bar.GetComponent<Image>();
            // The bars use the accent colour blended 25% towards white, making them slightly
            // brighter than the accent.
            img.color = Color.Lerp(_accent, Color.white, 0.25f);
            img.raycastTarget = false;
            // Tracking the bars lets them be recoloured or cleared later without searching the
            // hierarchy.
            _cornerBrackets.Add(img);
        }

        AddBar(new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(12f, 2.4f));
        AddBar(new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(2.4f, 12f));
        AddBar(new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(12f, 2.4f));
        AddBar(new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(2.4f, 12f));
        AddBar(new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(12f, 2.4f));
        AddBar(new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(2.4f, 12f));
        AddBar(new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(12f, 2.4f));
        AddBar(new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(2.4f, 12f));
    }

    /// <summary>
    /// Gives a text a dark, nearly opaque outline 0.16 wide. A null text is ignored.
    /// </summary>
    private static void Outline(TextMeshProUGUI text)
    {
        if (text == null)
        {
            return;
        }

        // Any exception thrown while setting the outline is swallowed, so the text keeps working
        // without an outline.
        try
        {
            text.outlineWidth = 0.16f;
            text.outlineColor = new Color32(2, 8, 4, 235);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Creates a child named Text that fills parentObj with 1.5 units of horizontal padding and
    /// returns its TextMeshProUGUI for the caller to style further. The font is only set when _font
    /// is non-null; otherwise TextMeshPro's default font stays in use.
    /// </summary>
    private TextMeshProUGUI AddTmpChild(GameObject parentObj, string text, float size,
        TextAlignmentOptions align, Color color)
    {
        GameObject textObj = new GameObject("Text", typeof(RectTransform));
        textObj.transform.SetParent(parentObj.transform, false);
        StretchRect(textObj.GetComponent<RectTransform>(), 1.5f, 0f);
        TextMeshProUGUI t = textObj.AddComponent<TextMeshProUGUI>();
        if (_font != null)
        {
            t.font = _font;
        }
        t.fontSize = size;
        t.alignment = align;
        t.color = color;
        // Rich text must stay on, because strings such as those from BuildMoonEntry use color and
        // bold tags.
        t.richText = true;
        t.raycastTarget = false;
        t.text = text;
        return t;
    }

    /// <summary>
    /// Creates a child with an Image of colour col. It is placed by anchors aMin/aMax and pixel
    /// offsets oMin/oMax relative to parent. For example, anchors (0,0)-(0.58,1) with offsets
    /// (8,8)/(-4,-8) give the left 58% of the parent, inset 8 units on the outer sides and 4 units
    /// at the split.
    /// </summary>
    private static GameObject CreateRectPanel(Transform parent, string name, Vector2 aMin, Vector2 aMax,
        Vector2 oMin, Vector2 oMax, Color col)
    {
        GameObject panel = new GameObject(name, typeof(RectTransform), typeof(Image));
        // Passing false to SetParent keeps the local layout values instead of converting them from
        // world space.
        panel.transform.SetParent(parent, false);
        RectTransform rt = panel.GetComponent<RectTransform>();
        rt.anchorMin = aMin;
        rt.anchorMax = aMax;
        rt.offsetMin = oMin;
        rt.offsetMax = oMax;
        Image im = panel.GetComponent<Image>();
        im.color = col;
        im.raycastTarget = false;
        return panel;
    }

    /// <summary>
    /// Adds a rule 1.2 units thick along the top or bottom edge of parent. A sizeDelta x of 0 with
    /// anchors from 0 to 1 makes it match the parent's full width.
    /// </summary>
    private static Image AddThinRule(Transform parent, bool top, Color col)
    {
        GameObject go = new GameObject("Rule", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0f, top ? 1f : 0f);
        rt.anchorMax = new Vector2(1f, top ? 1f : 0f);
        // A new RectTransform has a centred pivot, so the rule straddles the edge, 0.6 units on
        // each side of it.
        rt.sizeDelta = new Vector2(0f, 1.2f);
        rt.anchoredPosition = Vector2.zero;
        Image im = go.GetComponent<Image>();
        im.color = col;
        im.raycastTarget = false;
        return im;
    }

    /// <summary>
    /// Fills the parent, inset padX on the left and right and padY on the top and bottom.
    /// </summary>
    private static void StretchRect(RectTransform rt, float padX, float padY)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(padX, padY);
        rt.offsetMax = new Vector2(-padX, -padY);
    }

    /// <summary>
    /// Sets the layer depth-first on obj and all of its descendants. A null object ends that
    /// branch.
    /// </summary>
    private static void SetLayerRecursive(GameObject obj, int layer)
    {
        if (obj == null)
        {
            return;
        }

        obj.layer = layer;
        Transform t = obj.transform;
        for (int i = 0; i < t.childCount; i++)
        {
            SetLayerRecursive(t.GetChild(i).gameObject, layer);
        }
    }

    private int _lastOrbitLevelId = -1;
    private Color _accent = new Color(0.2f, 1f, 0.42f, 1f);

    private Color _bgDark = new Color(0.015f, 0.032f, 0.022f, 0.99f);

    private List<StarMapMoon> _allMoons = new List<StarMapMoon>();
    /// <summary>
    /// Body names are looked up ignoring case.
    /// </summary>
    private Dictionary<string, StarMapBody> _availableBodies = new Dictionary<string, StarMapBody>(StringComparer.OrdinalIgnoreCase);

    private readonly List<SectorPage> _pages = new List<SectorPage>();

    private List<StarMapMoon> _moons = new List<StarMapMoon>();
    private readonly List<PlanetWidget> _widgets = new List<PlanetWidget>();
    private readonly List<BodyWidget> _bodyWidgets = new List<BodyWidget>();
    private readonly List<GameObject> _auxLabelObjs = new List<GameObject>();
    /// <summary>
    /// Harmony looks up Terminal's modifyingText field by name once, when the class is first used.
    /// The value is null if no such field exists.
    /// </summary>
    private static readonly FieldInfo ModifyingTextField = AccessTools.Field(typeof(Terminal), "modifyingText");
    /// <summary>
    /// These lowercase command prefixes are mostly four letters long, but some are shorter ("all",
    /// "t1") and some longer ("lootc", "eject").
    /// </summary>
    private static readonly string[] CommandStarts = { "star", "map", "moon", "stor", "help", "best", "scan", "view", "othe", "conf", "deny", "tier", "next", "prev", "open", "all", "sort", "filt", "bonu", "buy", "ping", "flas", "swit", "tran", "door", "ligh", "cams", "sign", "lootc", "t1", "t2", "t3", "t4", "bio", "eject", "leave" };

    private int _typedFocusIdx = -1;

    private int _arrowFocusLevelId = -1;
    /// <summary>
    /// Starts at -2, which differs from the -1 used for "no focus" by the index fields.
    /// </summary>
    private int _lastTelemetryIdx = -2;

    private int _focusedBodyIdx = -1;
    private int _lastTelemetryBodyIdx = -2;

    private int _navSystemIdx = -1;
    private int _navBodyIdx = -1;
    private int _navChildIdx = -1;

    /// <summary>
    /// A zoom of 1 and a zero centre give the camera's starting view.
    /// </summary>
    private float _camZoom = 1f;
    private Vector2 _camCenter = Vector2.zero;
    /// <summary>
    /// Builds one side-list row for moon m. The marker is the given one, otherwise » when
    /// focused, ► for the current moon, or a space. The colour is checked in a fixed order:
    /// focused, then locked, then indent (bright), then the dim default. A focused locked moon
    /// therefore still gets the bold accent colour but shows no price.
    /// </summary>
    private static SideEntry BuildMoonEntry(StarMapMoon m, bool isFocused, bool indent, string prefix, string? marker, ref MoonRowContext ctx)
    {
        // With ctx.hideLocked set, a locked moon's name is replaced by a placeholder mask.
        string shownName = m.IsLocked && ctx.hideLocked ? "??. ?????" : m.ShortName;
        string shownMarker = marker ?? (isFocused ? "»" : m.IsCurrent ? "►" : " ");
        string sell = (!m.IsLocked && m.IsSellingMoon) ? " <color=#7DFF9E>SELL</color>" : "";
        // Price 0 or less shows only the SELL tag, if the moon has one. Price 300 shows " $300" in
        // yellow followed by that tag. A locked moon shows neither.
        string price = m.IsLocked ? "" : (m.Price <= 0 ? sell : $" <color=#FFD859>${m.Price}</color>{sell}");
        string text;
        if (isFocused) text = $"<color=#{ctx.accentHex}><b>{prefix}{shownMarker}{shownName}</b></color>{price}";
        else if (m.IsLocked) text = $"<color=#646B70>{prefix}{shownMarker}{shownName}</color>";
        else if (indent) text = $"<color=#E6FAE8>{prefix}{shownMarker}{shownName}</color>{price}";
        else text = $"<color=#708A78>{prefix}{shownMarker}{shownName}</color>{price}";
        // The weather icon only appears for unlocked moons when ctx asks for weather.
        // WeatherColor is copied either way.
        Sprite weatherIcon = (ctx.showWeather && !m.IsLocked) ? StarMapArt.GetWeatherIcon(m) : null;
        return new SideEntry { IsFocused = isFocused, Text = text, WeatherSprite = weatherIcon, WeatherColor = m.WeatherColor };
    }

    /// <summary>
    /// Holds references to one planet on the map: its root, fade groups, images, label and orbit
    /// numbers.
    /// </summary>
    private sealed class PlanetWidget
    {
        public StarMapMoon Entry;
        public RectTransform Root;
        public CanvasGroup Group;
        public CanvasGroup LabelGroup;
        public Image PlanetImage;
        public Image ReticleImage;
        public Image ShipImage;
        public float OrbitRadius;
        public RectTransform LabelRect;
        public float PlanetSize;
        public float LabelH;
        /// <summary>
        /// A value of -1 is the default when this widget has no primary host index.
        /// </summary>
        public int PrimaryHostIdx = -1;
        public bool IsSecondarySite;
        public List<Image> SitePinImages;
        public List<int> SitePinMoonIndices;
        public Image WeatherImage;
        public float Phase;
    }

    /// <summary>
    /// Holds references to one body on the map: the body, its index and its title.
    /// </summary>
    private sealed class BodyWidget
    {
        public StarMapBody Body;
        public int Index;
        public RectTransform Root;
        public CanvasGroup Group;
        public RectTransform Title;
        public TextMeshProUGUI TitleText;
    }

    /// <summary>
    /// Holds the references for one reusable row in the side list: its background, label and
    /// weather icon.
    /// </summary>
    private sealed class SideRowWidget
    {
        public GameObject Root;
        public Image BgImage;
        public TextMeshProUGUI LabelText;
        public RectTransform LabelRect;
        public Image WeatherIcon;
    }

    private readonly List<UnityEngine.UI.Image> _cornerBrackets = new List<UnityEngine.UI.Image>();
    private readonly List<SideRowWidget> _sideRows = new List<SideRowWidget>();

    /// <summary>
    /// These are per-page collections. _pageBoxes holds rectangles, the two sets hold level ids and
    /// system numbers, and _pageIndices holds one index list per entry.
    /// </summary>
    private readonly List<UnityEngine.Rect> _pageBoxes = new List<UnityEngine.Rect>();
    private readonly HashSet<int> _pageLevelIds = new HashSet<int>();
    private readonly HashSet<int> _pageSystems = new HashSet<int>();
    private readonly List<List<int>> _pageIndices = new List<List<int>>();

    /// <summary>
    /// Describes one sector page in the side list: its short and full labels, command key, colour
    /// and moon list. Moons starts empty, never null.
    /// </summary>
    private sealed class SectorPage
    {
        public string ShortLabel;
        public string FullLabel;
        public string CommandKey;
        public Color Color;
        public bool IsAllPage;
        public List<StarMapMoon> Moons = new List<StarMapMoon>();
    }

    /// <summary>
    /// Describes one side-list line, which can be a header, an overflow line or a moon row. Text
    /// holds the rich-text markup.
    /// </summary>
    private sealed class SideEntry
    {
        public bool IsHeader;
        public bool IsOverflow;
        public bool IsFocused;
        public string Text;
        public Sprite WeatherSprite;
        public Color WeatherColor;
    }

    /// <summary>
    /// accentHex is inserted straight after # in a color tag, so it must be a bare hex colour.
    /// </summary>
    private struct MoonRowContext { public bool hideLocked; public string accentHex; public bool showWeather; }
}
