/*
 * Drives the star map every frame while it is open. It reads navigation keys and the typed
 * command, picks a focused moon or body, steers the camera toward it, and eases the scale and
 * alpha of each widget, body, label and ring toward values set by that focus. Update runs first:
 * it handles input, rebuilds the layout when the viewport is resized or the level changes, then
 * calls UpdateLivePromptAndFocus. That call sets _typedFocusIdx and _focusedBodyIdx, which the
 * rest of Update and CameraTarget read. Navigation keys set _historyGuard, and LateUpdate uses it
 * to strip text appended to the terminal field over the next few frames. ComputePageBoxes stores
 * per-page rects that CameraTarget frames, falling back to LivePageBox when a page has no matching
 * zone.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ZenlaVex
{
    internal sealed partial class StarMapUi : MonoBehaviour
    {
        /// <summary>
        /// Runs in a fixed order: input, then relayout, then focus, then camera, then per-widget
        /// visuals. Each later stage reads fields that an earlier stage set in the same frame.
        /// </summary>
        private void Update()
        {
            if (!_isOpen || _rootObj == null)
            {
                return;
            }

            // Losing the terminal while open closes the map instead of leaving a stale overlay.
            if (_terminal == null)
            {
                HideInternal();
                return;
            }

            float dt = Time.deltaTime;
            _animTime += dt;
            // One flag gates every time-based motion below. A missing config entry counts as off,
            // and each animated value then snaps to its static form.
            bool anim = StarMap.PlanetAnimations != null && StarMap.PlanetAnimations.Value;

            // In briefing mode only the prompt bar and the briefing art move; the map, camera and
            // input handling are skipped entirely.
            if (_briefingKind != MoonBriefingKind.None)
            {
                UpdatePromptBarOnly();

                if (anim && _briefingPlanetRt != null)
                {
                    // Amplitude 2.5 around a base of 4 keeps the planet's y between 1.5 and 6.5.
                    float bob = Mathf.Sin(_animTime * 1.9f) * 2.5f;
                    _briefingPlanetRt.anchoredPosition = new Vector2(0f, 4f + bob);
                }

                if (anim && _briefingReticleImg != null)
                {
                    // The reticle breathes between 0.965 and 1.035 of its size.
                    float scale = 1f + Mathf.Sin(_animTime * 2.8f) * 0.035f;
                    _briefingReticleImg.rectTransform.localScale = Vector3.one * scale;
                }

                return;
            }

            if (_terminal.terminalInUse && Keyboard.current != null)
            {
                Keyboard kb = Keyboard.current;
                // Arrow keys and backspace only navigate while nothing is typed, so they keep
                // their editing meaning once the player starts a command.
                bool emptyField = _terminal.textAdded <= 0;

                if (HasSystemNav)
                {
                    if (kb.pageDownKey.wasPressedThisFrame)
                    {
                        // Four frames of guard let LateUpdate remove whatever the terminal appends
                        // to the field in reaction to this key press.
                        _historyGuard = 4;
                        CycleSystem(1);
                    }
                    else if (kb.pageUpKey.wasPressedThisFrame)
                    {
                        _historyGuard = 4;
                        CycleSystem(-1);
                    }

                    if (emptyField)
                    {
                        if (kb.rightArrowKey.wasPressedThisFrame)
                        {
                            _historyGuard = 4;
                            NavLeftRight(1);
                        }
                        else if (kb.leftArrowKey.wasPressedThisFrame)
                        {
                            _historyGuard = 4;
                            NavLeftRight(-1);
                        }
                        else if (kb.downArrowKey.wasPressedThisFrame)
                        {
                            _historyGuard = 4;
                            NavDown();
                        }
                        else if (kb.upArrowKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame)
                        {
                            _historyGuard = 4;
                            NavUp();
                        }
                    }
                }
                else
                {
                    if (_pages.Count > 1)
                    {
                        if (kb.pageDownKey.wasPressedThisFrame ||
                            (emptyField && kb.rightArrowKey.wasPressedThisFrame))
                        {
                            SwitchToPage((_activePageIdx + 1) % _pages.Count);
                        }
                        else if (kb.pageUpKey.wasPressedThisFrame ||
                                 (emptyField && kb.leftArrowKey.wasPressedThisFrame))
                        {
                            // Adding the page count before the modulo keeps the index
                            // non-negative: with 3 pages, going back from page 0 gives (0 - 1 + 3)
                            // % 3 = 2.
                            SwitchToPage((_activePageIdx - 1 + _pages.Count) % _pages.Count);
                        }
                    }

                    if (emptyField)
                    {
                        if (kb.downArrowKey.wasPressedThisFrame)
                        {
                            _historyGuard = 4;
                            StepArrowMoon(1);
                        }
                        else if (kb.upArrowKey.wasPressedThisFrame)
                        {
                            _historyGuard = 4;
                            StepArrowMoon(-1);
                        }
                        else if (kb.backspaceKey.wasPressedThisFrame && _arrowFocusLevelId >= 0)
                        {
                            _arrowFocusLevelId = -1;
                            UpdateHintBar();
                            RefreshSideList();
                        }
                    }
                    else if (_arrowFocusLevelId >= 0)
                    {
                        _arrowFocusLevelId = -1;
                        UpdateHintBar();
                    }
                }
            }

            // A change of more than 2 units in either dimension triggers a relayout, so sub-pixel
            // jitter does not rebuild every frame.
            if (_viewportRect != null &&
                (Mathf.Abs(_viewportRect.rect.width - _lastVpW) > 2f ||
                 Mathf.Abs(_viewportRect.rect.height - _lastVpH) > 2f))
            {
                RebuildMapLayout();
            }

            // -1 means no round or no current level, and the check below ignores that value.
            int currentLevelId = StartOfRound.Instance?.currentLevel != null
                ? StartOfRound.Instance.currentLevel.levelID
                : -1;

            // When the ship's level changes, the steps run in a fixed order. The catalog comes
            // first because pages and the layout are built from it. The nav state is clamped after
            // that, since lists may have shrunk, and only then is the selection synced and the
            // header redrawn.
            if (currentLevelId != _lastOrbitLevelId && currentLevelId >= 0)
            {
                _lastOrbitLevelId = currentLevelId;

                RebuildCatalogAndPages(true);
                RebuildMapLayout();
                ClampNavState();
                SyncNavSelection(false);
                RefreshHeaderAndTabs();
            }

            // Sets the focus indices that the camera and every visual rule below depend on.
            UpdateLivePromptAndFocus(dt);

            if (_layout == null)
            {
                return;
            }

            if (anim)
            {
                // Orbit time advances only while animating, scaled by OrbitSpeed with a default of
                // 1, so pausing animation freezes orbits where they are.
                _orbitTime += dt * (StarMap.OrbitSpeed != null ? StarMap.OrbitSpeed.Value : 1f);
                StarMapLayout.AdvanceOrbits(_layout, _orbitTime);
            }

            UpdateCamera(dt);

            // The world rect is scaled by _camZoom, and these negative exponents counter-scale
            // children so they grow more slowly than the map. At zoom 4, widgets get 4^-0.4 ≈
            // 0.57, so on screen they are about 2.3 times their size, not 4 times.
            float zoomFactor = Mathf.Pow(_camZoom, -0.4f);
            float labelFactor = Mathf.Pow(_camZoom, -0.25f);
            float bodyFactor = Mathf.Pow(_camZoom, -0.2f);
            float siteLabelFactor = Mathf.Pow(_camZoom, -0.75f);
            // A typed or arrow-selected moon outranks a focused body; a body focus counts only
            // when no moon is focused.
            bool typingFocus = _typedFocusIdx >= 0 && _typedFocusIdx < _moons.Count;
            bool browsingBodyFocus = !typingFocus
                && _focusedBodyIdx >= 0 && _focusedBodyIdx < _layout.Bodies.Count;
            bool overviewLabels = IsOverviewState;
            bool overviewDetails = HideOverviewLabels;
            int focusSystem = typingFocus ? _layout.MoonSystem[_typedFocusIdx]
                : browsingBodyFocus ? _layout.Bodies[_focusedBodyIdx].SystemId : -1;
            int focusBody = typingFocus ? _layout.OrbitBodyIdx[_typedFocusIdx]
                : browsingBodyFocus ? _focusedBodyIdx : -1;
            // focusHost is the widget sharing the typed moon's body, or the typed moon itself when
            // SameBodyHost holds a negative entry. It is -1 when nothing is typed.
            int focusHost = typingFocus && _layout.SameBodyHost != null
                    && _typedFocusIdx < _layout.SameBodyHost.Length
                ? (_layout.SameBodyHost[_typedFocusIdx] >= 0
                    ? _layout.SameBodyHost[_typedFocusIdx] : _typedFocusIdx)
                : -1;
            bool showSquare = StarMap.TargetSquare != null && StarMap.TargetSquare.Value;
            // The per-frame blend weight is capped at 1. At 60 fps, dt ≈ 0.0167 gives about 0.17,
            // so alphas close most of the gap within a quarter second.
            float lerpK = Mathf.Clamp01(dt * 10f);

            for (int i = 0; i < _widgets.Count; i++)
            {
                PlanetWidget w = _widgets[i];
                bool typedHere = i == _typedFocusIdx;
                // The sibling is the host widget of the typed moon when that host is a different
                // widget; it stays fully lit and gets the strong reticle too.
                bool sibling = typingFocus
                    && focusHost >= 0
                    && focusHost == i
                    && !typedHere;
                bool browsedHere = browsingBodyFocus && _layout.OrbitBodyIdx[i] == _focusedBodyIdx;
                bool inPage = overviewLabels || _pageLevelIds.Contains(w.Entry.LevelId);

                if (w.Root != null)
                {
                    w.Root.anchoredPosition = _layout.Live[i];
                    w.Root.localScale = new Vector3(zoomFactor, zoomFactor, 1f);
                }

                if (w.LabelRect != null)
                {
                    w.LabelRect.localScale = new Vector3(labelFactor, labelFactor, 1f);
                    // The label sits below the planet. Its gap uses the scaled label height, so
                    // the label stays attached as it shrinks with zoom.
                    w.LabelRect.anchoredPosition = new Vector2(0f, -(w.PlanetSize * 0.5f + w.LabelH * 0.5f * labelFactor + 1.5f));
                }

                // Secondary sites are invisible unless typed or current, show their label only
                // when typed, and skip all pin, weather and reticle handling.
                if (w.IsSecondarySite)
                {
                    if (w.Group != null)
                    {
                        float a = typedHere || w.Entry.IsCurrent ? 1f : 0f;
                        w.Group.alpha = Mathf.Lerp(w.Group.alpha, a, lerpK);
                    }

                    if (w.LabelGroup != null)
                    {
                        float a = typedHere ? 1f : 0f;
                        w.LabelGroup.alpha = Mathf.Lerp(w.LabelGroup.alpha, a, lerpK);
                    }

                    if (w.Entry.IsCurrent && w.ShipImage != null && w.ShipImage.enabled && anim)
                    {
                        float angle = _animTime * 1.35f;
                        w.ShipImage.rectTransform.anchoredPosition = new Vector2(
                            Mathf.Cos(angle) * w.OrbitRadius, Mathf.Sin(angle) * w.OrbitRadius);
                        w.ShipImage.rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg);
                    }

                    continue;
                }

                if (w.Group != null)
                {
                    float a;
                    // With a moon focused, everything except the focus, its sibling and the ship's
                    // current moon dims to 0.22.
                    if (typingFocus)
                    {
                        a = typedHere || sibling || w.Entry.IsCurrent ? 1f : 0.22f;
                    }
                    else if (browsingBodyFocus)
                    {
                        a = browsedHere || w.Entry.IsCurrent ? 1f : 0.22f;
                    }
                    else
                    {
                        a = inPage ? 1f : 0.24f;
                    }

                    w.Group.alpha = Mathf.Lerp(w.Group.alpha, a, lerpK);
                }

                if (w.LabelGroup != null)
                {
                    float a;
                    if (typingFocus)
                    {
                        a = typedHere ? 1f : 0f;
                    }
                    else if (browsingBodyFocus)
                    {
                        a = browsedHere ? 1f : 0f;
                    }
                    else if (overviewLabels)
                    {
                        // In overview, the details option hides every label except company
                        // entries.
                        a = overviewDetails && !w.Entry.IsCompany ? 0f : 1f;
                    }
                    else
                    {
                        a = inPage ? 1f : 0f;
                    }

                    w.LabelGroup.alpha = Mathf.Lerp(w.LabelGroup.alpha, a, lerpK);
                }

                if (w.SitePinImages != null && w.SitePinMoonIndices != null)
                {
                    // Pins and their moon indices are walked in parallel up to the shorter list,
                    // so a length mismatch never indexes past either.
                    for (int pi = 0; pi < w.SitePinImages.Count && pi < w.SitePinMoonIndices.Count; pi++)
                    {
                        Image pin = w.SitePinImages[pi];
                        if (pin == null)
                        {
                            continue;
                        }

                        int siteMi = w.SitePinMoonIndices[pi];
                        bool pinTyped = siteMi == _typedFocusIdx;
                        // An out-of-range pin index falls back to the widget's own entry for its
                        // tier color.
                        StarMapMoon site = siteMi >= 0 && siteMi < _moons.Count
                            ? _moons[siteMi]
                            : w.Entry;
                        Color pinColor = pinTyped
                            ? Color.Lerp(_accent, Color.white, 0.55f)
                            : Color.Lerp(site.TierColor, Color.white, 0.35f);
                        // A typed pin grows to about 1.45 and pulses quickly. The others idle near
                        // 0.95, and pi * 1.9 offsets their phases so pins do not pulse in step.
                        float sitePulse = anim
                            ? (pinTyped ? 1.45f + 0.22f * Mathf.Sin(_animTime * 6.5f)
                                : 0.95f + 0.08f * Mathf.Sin(_animTime * 2.4f + pi * 1.9f))
                            : (pinTyped ? 1.45f : 1f);
                        pin.color = new Color(pinColor.r, pinColor.g, pinColor.b, pinTyped ? 1f : 0.8f);
                        pin.rectTransform.localScale = Vector3.one * sitePulse;
                    }
                }

                if (w.WeatherImage != null)
                {
                    Color wc = w.WeatherImage.color;
                    // Weather icons flicker between alpha 0.56 and 1.0. The per-widget Phase keeps
                    // them out of sync with each other.
                    wc.a = anim
                        ? (0.78f + 0.22f * Mathf.Sin(_animTime * 1.7f + w.Phase))
                        : 1f;
                    w.WeatherImage.color = wc;
                }

                if (w.ReticleImage != null)
                {
                    bool wantRing = false;
                    // Reticles appear only when the target-square option is on, and then only on
                    // the focus, its sibling or the current moon.
                    if (showSquare)
                    {
                        wantRing = typedHere || sibling || w.Entry.IsCurrent;
                    }

                    w.ReticleImage.enabled = wantRing;
                    if (wantRing)
                    {
                        bool strong = typedHere || sibling;
                        float pulse = anim
                            ? 0.72f + Mathf.Sin(_animTime * (strong ? 6.5f : 4.2f)) * 0.28f
                            : 1f;
                        Color ringColor = strong
                            ? Color.Lerp(_accent, Color.white, 0.35f)
                            : _accent;
                        // The current moon's reticle alone is drawn at 72% of the pulse alpha, so
                        // the focused reticle reads brighter.
                        w.ReticleImage.color = new Color(ringColor.r, ringColor.g, ringColor.b, strong ? pulse : pulse * 0.72f);
                        float ringScale = strong
                            ? 1.06f + Mathf.Sin(_animTime * 6.5f) * 0.05f
                            : 1f;
                        w.ReticleImage.rectTransform.localScale = Vector3.one * ringScale;
                    }
                }

                if (w.Entry.IsCurrent && w.ShipImage != null && w.ShipImage.enabled && anim)
                {
                    float angle = _animTime * 1.35f;
                    w.ShipImage.rectTransform.anchoredPosition = new Vector2(
                        Mathf.Cos(angle) * w.OrbitRadius, Mathf.Sin(angle) * w.OrbitRadius);
                    w.ShipImage.rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg);
                }
            }

            // Body titles shrink more slowly than moons but faster than moon labels as zoom rises.
            float bodyLabelFactor = Mathf.Pow(_camZoom, -0.35f);

            for (int b = 0; b < _bodyWidgets.Count; b++)
            {
                BodyWidget bw = _bodyWidgets[b];
                StarMapBodyNode bodyNode = _layout.Bodies[bw.Index];
                if (bw.Root != null)
                {
                    bw.Root.anchoredPosition = bodyNode.Live;
                    bw.Root.localScale = new Vector3(bodyFactor, bodyFactor, 1f);
                }

                if (bw.Title != null)
                {
                    bw.Title.localScale = new Vector3(bodyLabelFactor, bodyLabelFactor, 1f);
                }

                bool bodyFocused = browsingBodyFocus && bw.Index == _focusedBodyIdx;
                if (bw.TitleText != null)
                {
                    // An unfocused title fades in with zoom: 0 at zoom 1.4, reaching 0.75 at zoom
                    // 2.0. At zoom 1.7 it is 0.5 × 0.75 = 0.375.
                    bw.TitleText.alpha = bodyFocused
                        ? 0.96f
                        : Mathf.Clamp01((_camZoom - 1.4f) / 0.6f) * 0.75f;
                }

                if (bw.Group == null)
                {
                    continue;
                }

                // Under focus, only the focused system's star and the focused body count as the
                // same system. Without focus, the page's systems count, or all of them in
                // overview.
                bool sameSystem = typingFocus || browsingBodyFocus
                    ? bodyNode.SystemId == focusSystem && (bodyNode.IsStar || bw.Index == focusBody)
                    : overviewLabels || _pageSystems.Contains(bodyNode.SystemId);
                float bodyAlpha;
                if (typingFocus || browsingBodyFocus)
                {
                    bodyAlpha = sameSystem ? (bodyFocused ? 1f : 0.9f) : 0.16f;
                }
                else
                {
                    bodyAlpha = sameSystem ? 0.96f : 0.24f;
                }

                bw.Group.alpha = Mathf.Lerp(bw.Group.alpha, bodyAlpha, lerpK);
            }

            // Auxiliary labels shrink fastest with zoom, so close-ups do not fill with site text.
            foreach (GameObject labelObj in _auxLabelObjs)
            {
                if (labelObj != null)
                {
                    labelObj.transform.localScale = new Vector3(siteLabelFactor, siteLabelFactor, 1f);
                }
            }

            if (_vectorLayer != null)
            {
                _vectorLayer.LineScale = Mathf.Pow(_camZoom, -0.7f);
                _vectorLayer.NodeScale = zoomFactor;

                // Only a typed moon lights up its orbit ring, guarded by the ring array's length.
                int highlightRing = typingFocus && _typedFocusIdx < _layout.OrbitRing.Length
                    ? _layout.OrbitRing[_typedFocusIdx]
                    : -1;

                _vectorLayer.HighlightRing = highlightRing;
                _vectorLayer.Time = _orbitTime;
                // Rings default to shown and sector frames to hidden when their config entries are
                // missing.
                _vectorLayer.ShowRings = StarMap.ShowOrbitRings == null || StarMap.ShowOrbitRings.Value;
                _vectorLayer.ShowFrames = StarMap.ShowSectorFrames != null && StarMap.ShowSectorFrames.Value;
                // Marks the vector layer's mesh dirty so the new scales, highlight and time are
                // redrawn this frame.
                _vectorLayer.SetVerticesDirty();
            }
        }

        /// <summary>
        /// Computes where the camera should settle. It starts from the system cell or page box, and
        /// a focused moon or body overrides that. With no layout, the result is the origin at zoom
        /// 1.
        /// </summary>
        private void CameraTarget(out Vector2 center, out float zoom)
        {
            center = Vector2.zero;
            zoom = 1f;

            if (_layout == null)
            {
                return;
            }

            float vw = _lastVpW, vh = _lastVpH;

            if (HasSystemNav)
            {
                StarMapSystemInfo system = ActiveSystem;

                if (system != null)
                {
                    Rect cell = system.CellRect;
                    center = cell.center;
                    // The zoom fits the cell inside the viewport with a 6% margin, clamped to [1,
                    // 4.5]. An 800×600 viewport and a 400×200 cell give min(2, 3) × 0.94 = 1.88.
                    zoom = Mathf.Clamp(
                        Mathf.Min(vw / Mathf.Max(1f, cell.width), vh / Mathf.Max(1f, cell.height)) * 0.94f,
                        1f, 4.5f);
                }
            }
            else if (_activePageIdx >= 0 && _activePageIdx < _pageBoxes.Count && !IsCurrentPageAll)
            {
                // A page whose moons matched no zone box is framed from its moons' live positions,
                // so the box follows them as they orbit.
                Rect box = _pageIndices[_activePageIdx] != null
                    ? LivePageBox(_pageIndices[_activePageIdx])
                    : _pageBoxes[_activePageIdx];

                center = box.center;
                zoom = Mathf.Clamp(
                    Mathf.Min(vw / Mathf.Max(1f, box.width), vh / Mathf.Max(1f, box.height)) * 0.94f,
                    1f, 4.5f);
            }

            if (_typedFocusIdx >= 0 && _typedFocusIdx < _layout.Live.Length)
            {
                // A close focus jumps to zoom 6.5. Otherwise the fitted zoom is pushed up by 35%
                // with a floor of 2.4 and a cap of 5.5, so a zoom of 1.88 becomes 2.54.
                zoom = _focusClose ? 6.5f : Mathf.Clamp(Mathf.Max(zoom * 1.35f, 2.4f), 1f, 5.5f);
                Vector2 nudge = new Vector2(-vw * 0.2f, 10f);
                // The on-screen offset of a point is (point − center) × zoom, so dividing the
                // nudge by zoom places the moon 20% of the viewport width left of center and 10
                // units up at any zoom.
                center = _layout.Live[_typedFocusIdx] - nudge / zoom;
                return;
            }

            if (_focusedBodyIdx >= 0 && _focusedBodyIdx < _layout.Bodies.Count)
            {
                StarMapBodyNode body = _layout.Bodies[_focusedBodyIdx];

                // The framed area covers the body, its orbiting family and room for the page
                // label. The zoom is clamped to [1.5, 4.8] and the body appears 17% of the width
                // left of center.
                float familyHalf = Mathf.Max(body.Footprint * 2.25f, body.Size * 2.5f);
                float familyVert = Mathf.Max(body.Footprint * 1.75f + _pageLabelH * 1.6f, body.Size * 2.3f);
                zoom = Mathf.Clamp(
                    Mathf.Min(vw * 0.62f / Mathf.Max(1f, familyHalf),
                              vh * 0.86f / Mathf.Max(1f, familyVert)),
                    1.5f, 4.8f);

                Vector2 nudge = new Vector2(-vw * 0.17f, 4f);
                center = body.Live - nudge / zoom;
            }
        }

        /// <summary>
        /// Eases the camera toward CameraTarget and applies it to the world rect and the starfield.
        /// </summary>
        private void UpdateCamera(float dt)
        {
            Vector2 targetCenter;
            float targetZoom;
            CameraTarget(out targetCenter, out targetZoom);

            bool focused = _typedFocusIdx >= 0 || _focusedBodyIdx >= 0;

            float speed = focused ? 7f : 4.5f;
            // 1 − e^(−dt·speed) gives frame-rate independent smoothing. At 60 fps and speed 7,
            // about 11% of the remaining gap closes per frame. A dt of zero snaps straight to the
            // target.
            float t = dt > 0f ? 1f - Mathf.Exp(-dt * speed) : 1f;

            // Zoom is blended in log space so zooming from 1 to 4 and back feels evenly paced. The
            // 0.05 floor keeps Log away from zero or negative values.
            _camZoom = Mathf.Exp(Mathf.Lerp(Mathf.Log(Mathf.Max(0.05f, _camZoom)), Mathf.Log(targetZoom), t));
            _camCenter = Vector2.Lerp(_camCenter, targetCenter, t);

            if (_mapWorldRect != null)
            {
                _mapWorldRect.localScale = new Vector3(_camZoom, _camZoom, 1f);
                // The world is offset by −center × zoom so that _camCenter lands on the viewport
                // origin.
                _mapWorldRect.anchoredPosition = -_camCenter * _camZoom;
            }

            if (_starfieldImg != null)
            {
                float zoomFactor = Mathf.Pow(_camZoom, -0.15f);
                // The starfield drifts at a tiny fraction of the camera movement, and its tile
                // size shrinks slightly with zoom for a parallax feel.
                _starfieldImg.uvRect = new Rect(
                    _camCenter.x * 0.0006f, _camCenter.y * 0.0006f,
                    2.4f * zoomFactor, 1.6f * zoomFactor);
            }
        }

        /// <summary>
        /// Rebuilds the level-id and system-id sets that Update uses to tell which widgets and
        /// bodies belong to the current page or system.
        /// </summary>
        private void RefreshPageSets()
        {
            _pageLevelIds.Clear();
            _pageSystems.Clear();

            if (HasSystemNav && ActiveSystem != null)
            {
                StarMapSystemInfo system = ActiveSystem;
                _pageSystems.Add(system.SystemId);
                // Moon indices outside _moons are skipped, not thrown on.
                for (int i = 0; i < system.AllMoons.Count; i++)
                {
                    int mi = system.AllMoons[i];
                    if (mi >= 0 && mi < _moons.Count)
                    {
                        _pageLevelIds.Add(_moons[mi].LevelId);
                    }
                }

                return;
            }

            foreach (StarMapMoon m in PageMoons)
            {
                _pageLevelIds.Add(m.LevelId);
            }

            if (_layout == null)
            {
                return;
            }

            // Page systems come from each page moon's layout system. A negative system id means a
            // moon has no system and is left out.
            for (int i = 0; i < _moons.Count; i++)
            {
                if (_pageLevelIds.Contains(_moons[i].LevelId) && _layout.MoonSystem[i] >= 0)
                {
                    _pageSystems.Add(_layout.MoonSystem[i]);
                }
            }
        }

        /// <summary>
        /// Builds one rect per page in page order, parallel to _pages and _pageIndices. It also
        /// stores the label height that LivePageBox and body framing use.
        /// </summary>
        private void ComputePageBoxes(float vw, float vh, float labelH)
        {
            _pageBoxes.Clear();
            _pageIndices.Clear();
            _pageLabelH = labelH;

            // Moons are mapped to their index by reference; page moons missing from _moons are
            // dropped from the page's index list.
            Dictionary<StarMapMoon, int> index = new Dictionary<StarMapMoon, int>();
            for (int i = 0; i < _moons.Count; i++)
            {
                index[_moons[i]] = i;
            }

            foreach (SectorPage page in _pages)
            {
                if (page.IsAllPage)
                {
                    _pageBoxes.Add(new Rect(-vw * 0.5f, -vh * 0.5f, vw, vh));
                    _pageIndices.Add(null);
                    continue;
                }

                List<int> idx = new List<int>();
                foreach (StarMapMoon m in page.Moons)
                {
                    if (index.TryGetValue(m, out int mi))
                    {
                        idx.Add(mi);
                    }
                }

                // A zone matches only if it has the same number of indices and contains every page
                // index, so the two sets are equal.
                StarMapZoneBox zone = _layout.ZoneBoxes.Find(z =>
                    z.Indices != null && z.Indices.Count == idx.Count
                    && idx.TrueForAll(z.Indices.Contains));

                // Without a matching zone, the stored rect is the whole viewport and the index
                // list is kept for live framing. An All page or an empty page keeps null and is
                // framed by its fixed rect.
                _pageBoxes.Add(zone != null ? zone.Rect : new Rect(-vw * 0.5f, -vh * 0.5f, vw, vh));
                _pageIndices.Add(zone == null && idx.Count > 0 ? idx : null);
            }
        }

        /// <summary>
        /// Returns the padded bounding rect of the given moons at their live positions. Callers
        /// only pass non-empty lists, since an empty one would leave the min/max values at their
        /// sentinels.
        /// </summary>
        private Rect LivePageBox(List<int> idx)
        {
            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;

            // The extra below each item reserves the label height under it, so labels stay inside
            // the frame.
            void Grow(Vector2 c, float rx, float ry, float below)
            {
                minX = Mathf.Min(minX, c.x - rx);
                maxX = Mathf.Max(maxX, c.x + rx);
                minY = Mathf.Min(minY, c.y - ry - below);
                maxY = Mathf.Max(maxY, c.y + ry);
            }

            foreach (int mi in idx)
            {
                float r = _layout.MoonRadii[mi];
                int bi = _layout.OrbitBodyIdx[mi];

                // A moon orbiting a star contributes its whole orbit ellipse, flattened vertically
                // by OrbitFlat, so the frame need not move as it circles.
                if (bi >= 0 && _layout.Bodies[bi].IsStar)
                {
                    Grow(_layout.Bodies[bi].Live, _layout.OrbitRadius[mi] + r,
                        _layout.OrbitRadius[mi] * _layout.OrbitFlat[mi] + r, _pageLabelH);
                }
                else if (bi >= 0)
                {
                    // A moon around a planet contributes the planet's footprint, with no ring of
                    // its own.
                    Grow(_layout.Bodies[bi].Live, _layout.Bodies[bi].Footprint,
                        _layout.Bodies[bi].Footprint * _layout.OrbitFlat[mi], _pageLabelH);
                }
                else
                {
                    Grow(_layout.Live[mi], r + 6f, r, _pageLabelH);
                }
            }

            // Asymmetric padding: 8 on each side, 6 below and 14 above.
            return Rect.MinMaxRect(minX - 8f, minY - 6f, maxX + 8f, maxY + 14f);
        }

        /// <summary>
        /// Sets the terminal's reflected field through ModifyingTextField around programmatic
        /// edits. A missing field is a no-op, and any exception from the set is swallowed.
        /// </summary>
        private void SetModifyingText(bool value)
        {
            try
            {
                ModifyingTextField?.SetValue(_terminal, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs after the terminal's own frame update. For each frame the guard is still positive,
        /// it removes text the terminal appended after a navigation key press.
        /// </summary>
        private void LateUpdate()
        {
            if (_historyGuard <= 0)
            {
                return;
            }

            // The guard counts down every frame, even when nothing is cleared, so it lasts four
            // frames at most.
            _historyGuard--;

            if (!_isOpen || _briefingKind != MoonBriefingKind.None || _terminal == null || !_terminal.terminalInUse
                || _terminal.screenText == null)
            {
                return;
            }

            // Fewer than two appended characters are left as they are.
            if (_terminal.textAdded < 2)
            {
                return;
            }

            TMP_InputField field = _terminal.screenText;
            string text = field.text ?? "";
            int appended = _terminal.textAdded;

            // Guards the Substring below when the count of added characters exceeds the actual
            // text.
            if (appended > text.Length)
            {
                return;
            }

            try
            {
                // Only the appended tail is cut: with textAdded 5, the last five characters go and
                // the text before them stays.
                string cleared = text.Substring(0, text.Length - appended);
                SetModifyingText(true);
                field.text = cleared;
                _terminal.currentText = cleared;
                // The terminal's cached text and added count are reset to match the field, so
                // later input builds on the trimmed text.
                _terminal.textAdded = 0;
                field.caretPosition = cleared.Length;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("StarMap: couldn't clear recalled command: " + ex.Message);
            }
            finally
            {
                // The flag is lowered in finally, so a failed edit never leaves it raised.
                SetModifyingText(false);
            }
        }

        /// <summary>
        /// Returns the player's typed portion: the last textAdded characters of the screen text,
        /// clamped to its length, with line breaks removed. Empty when the terminal is idle or
        /// nothing is typed.
        /// </summary>
        private string ReadTypedCommand()
        {
            if (_terminal == null || !_terminal.terminalInUse || _terminal.screenText == null)
            {
                return string.Empty;
            }

            if (string.IsNullOrEmpty(_terminal.screenText.text) || _terminal.textAdded <= 0)
            {
                return string.Empty;
            }

            string full = _terminal.screenText.text;
            int count = Math.Min(_terminal.textAdded, full.Length);
            return full.Substring(full.Length - count).Replace("\n", "").Replace("\r", "");
        }

        /// <summary>
        /// Writes the prompt line. An empty command shows the arrow-selected moon, otherwise the
        /// focused body, otherwise the active system name in brackets. Typed text shows with a
        /// blinking cursor.
        /// </summary>
        private void UpdatePromptBarOnly()
        {
            if (_promptText == null)
            {
                return;
            }

            if (_terminal == null || !_terminal.terminalInUse)
            {
                _promptText.text = "> STANDBY";
                return;
            }

            string keys = ReadTypedCommand();

            if (string.IsNullOrEmpty(keys))
            {
                if (_arrowFocusLevelId >= 0)
                {
                    // If the arrow-selected moon is not in _allMoons, the body and system branches
                    // are skipped and the bare cursor prompt shows.
                    StarMapMoon m = _allMoons.Find(x => x.LevelId == _arrowFocusLevelId);

                    if (m != null)
                    {
                        _promptText.text = "> [" + m.ShortName.ToUpperInvariant() + "]";
                        return;
                    }
                }
                else if (_focusedBodyIdx >= 0 && _layout != null && _focusedBodyIdx < _layout.Bodies.Count)
                {
                    string bodyName = CleanBodyName(_layout.Bodies[_focusedBodyIdx].Body.Label);
                    _promptText.text = "> [" + bodyName.ToUpperInvariant() + "]";
                    return;
                }
                else if (ActiveSystem != null)
                {
                    _promptText.text = "> [" + ActiveSystem.Name.ToUpperInvariant() + "]";
                    return;
                }
            }

            // The cursor toggles every 1/2.2 ≈ 0.45 seconds of _animTime.
            string cursor = ((int)(_animTime * 2.2f) % 2 == 0) ? "_" : " ";
            _promptText.text = "> " + keys + cursor;
        }

        /// <summary>
        /// Trims the label and drops a leading gas-giant prefix, matched case-insensitively. A
        /// blank label becomes "PLANET".
        /// </summary>
        private static string CleanBodyName(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return "PLANET";
            }

            string cleaned = label.Trim();
            const string gasPrefix = "GAS GIANT:";

            if (cleaned.StartsWith(gasPrefix, StringComparison.OrdinalIgnoreCase))
            {
                cleaned = cleaned.Substring(gasPrefix.Length).Trim();
            }

            return cleaned;
        }

        /// <summary>
        /// Shows or hides the side list from config, defaulting to shown. The corner dock appears
        /// only when the side list is hidden and docked selling moons exist. Each object is
        /// refreshed only on the frame it becomes visible.
        /// </summary>
        private void UpdateSideListVisibility()
        {
            bool want = StarMap.ShowSideList == null || StarMap.ShowSideList.Value;

            if (_sideListObj != null && _sideListObj.activeSelf != want)
            {
                _sideListObj.SetActive(want);
                if (want)
                {
                    RefreshSideList();
                }
            }

            bool wantGordion = !want && GetDockedSellingMoons().Count > 0;

            if (_gordionCornerObj != null && _gordionCornerObj.activeSelf != wantGordion)
            {
                _gordionCornerObj.SetActive(wantGordion);
                if (wantGordion)
                {
                    RefreshGordionDock();
                }
            }
        }

        /// <summary>
        /// Resolves this frame's focus from the typed command, the arrow selection or the nav body,
        /// then refreshes dependent panels only when the focus changed.
        /// </summary>
        private void UpdateLivePromptAndFocus(float dt)
        {
            UpdatePromptBarOnly();

            bool active = _terminal != null && _terminal.terminalInUse;
            string keys = active ? ReadTypedCommand() : string.Empty;

            int typed = -1;
            int focusBody = -1;

            if (active && !string.IsNullOrEmpty(keys))
            {
                if (HasSystemNav)
                {
                    // With system navigation, the typed text is matched against every moon, not a
                    // page.
                    typed = MatchTypedMoonInList(keys, _moons);
                }
                else
                {
                    List<StarMapMoon> pageMoons = PageMoons;
                    // Moons on the visible page are tried first, so a name shared across pages
                    // resolves to the page in view.
                    int pageMatch = MatchTypedMoonInList(keys, pageMoons);

                    if (pageMatch >= 0)
                    {
                        typed = _moons.IndexOf(pageMoons[pageMatch]);
                    }
                    else
                    {
                        typed = MatchTypedMoonInList(keys, _moons);

                        if (typed >= 0 && !IsCurrentPageAll)
                        {
                            // typing names a site on another page: hop there
                            StarMapMoon target = _moons[typed];
                            // Company entries live on the All page; any other moon hops to the
                            // first non-All page that contains it.
                            int pageHit = target.IsCompany
                                ? _pages.FindIndex(p => p.IsAllPage)
                                : _pages.FindIndex(p => !p.IsAllPage && p.Moons.Contains(target));

                            if (pageHit >= 0 && pageHit != _activePageIdx)
                            {
                                _activePageIdx = pageHit;
                                RefreshPageSets();
                                RefreshHeaderAndTabs();
                            }
                        }
                    }
                }
            }
            else if (active)
            {
                // With nothing typed, an arrow-selected moon counts as the focus. Failing that, a
                // body chosen in system navigation becomes the body focus.
                if (_arrowFocusLevelId >= 0)
                {
                    typed = _moons.FindIndex(m => m.LevelId == _arrowFocusLevelId);
                }
                else if (HasSystemNav && _navLevel == NavLevel.Body
                    && ActiveNavBody != null && ActiveNavBody.BodyIdx >= 0)
                {
                    focusBody = ActiveNavBody.BodyIdx;
                }
            }

            _typedFocusIdx = typed;
            _focusedBodyIdx = focusBody;
            // The close-up zoom applies to an arrow-selected moon, or when the typed text names
            // exactly one moon.
            _focusClose = typed >= 0 && (string.IsNullOrEmpty(keys) || TypedNamesOneMoon(keys));

            UpdateSideListVisibility();
            UpdateNoMatchHint(keys, typed);

            // refresh telemetry/side-list only when the focused moon actually
            // changes, so idle terminals don't GC-churn labels every frame.
            if (_typedFocusIdx != _lastTelemetryIdx || _focusedBodyIdx != _lastTelemetryBodyIdx)
            {
                _lastTelemetryIdx = _typedFocusIdx;
                _lastTelemetryBodyIdx = _focusedBodyIdx;
                RefreshCloseupBox();
                RefreshSideList();
                RefreshGordionDock();
            }
        }
    }
}
