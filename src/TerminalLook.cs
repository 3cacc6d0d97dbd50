/*
 * Repaints and restyles the terminal screen from two config settings, theme and style. On
 * Terminal.Start, ReadGameLook records each graphic it will recolour with the game's colour for
 * it, plus the caret, selection, room light and text metrics. Restyle always works from those
 * recorded values, so repeated switches never stack, and the Original theme hands the recorded
 * colours back instead of painting. Restyle runs right after that capture and again whenever
 * either setting changes. Palette is also read by WeatherLook to colour rich text.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZenlaVex
{
    // A terminal colour theme: the screen's own colours plus the rich-text colours for
    // headings, prices, good news, info, times and dangers. Original is what the terminal
    // does if this mod isn't installed, so it switches the whole paint job off rather
    // than painting the same greens back.
    internal sealed class TerminalPalette
    {
        internal Color Text;       // lit elements and the caret
        internal Color Dark;       // shadows, panels, fills
        internal Color Background; // the cover behind the screen
        internal Color Light;      // the light the terminal casts into the room
        /// <summary>
        /// These hex strings go straight into rich-text colour tags, and each theme overrides only
        /// some of them. Mono keeps all six defaults, and Ice keeps the default Heading, Money,
        /// Good and Time.
        /// </summary>
        internal string Heading = "#FFFFFF", Money = "#FFD24D", Good = "#8CFF8C",
                        Info = "#6BD9FF", Time = "#C9A6FF", Danger = "#FF6B6B";
    }

    // The Theme and Style settings; SettingsRows writes a dropdown's index back as the value.
    internal enum TerminalTheme { Original, Amber, Ice, Company, Vapor, Mono }
    internal enum TerminalStyle { Modern, Compact, Retro, Classic }

    // Themes and text styles for the terminal screen.
    internal static class TerminalLook
    {
        /// <summary>
        /// Original's Color fields stay at their defaults; Restyle checks for Original and restores
        /// recorded colours instead of reading them.
        /// </summary>
        static readonly Dictionary<TerminalTheme, TerminalPalette> Palettes =
            new Dictionary<TerminalTheme, TerminalPalette>
            {
                [TerminalTheme.Original] = new TerminalPalette(),
                [TerminalTheme.Amber] = new TerminalPalette { Text = Rgb(1.00f, 0.69f, 0.00f), Dark = Rgb(0.33f, 0.20f, 0.00f), Background = Rgb(0.05f, 0.035f, 0.01f), Light = Rgb(1.00f, 0.80f, 0.55f), Heading = "#FFF4D6", Money = "#FFF0B0", Good = "#7DFF9E", Info = "#8FD3FF", Time = "#E0B8FF", Danger = "#FF5A4A" },
                [TerminalTheme.Ice] = new TerminalPalette { Text = Rgb(0.50f, 0.86f, 1.00f), Dark = Rgb(0.02f, 0.20f, 0.33f), Background = Rgb(0.02f, 0.035f, 0.06f), Light = Rgb(0.70f, 0.90f, 1.00f), Info = "#E0F7FF", Danger = "#FF7A7A" },
                [TerminalTheme.Company] = new TerminalPalette { Text = Rgb(1.00f, 0.38f, 0.15f), Dark = Rgb(0.33f, 0.06f, 0.02f), Background = Rgb(0.06f, 0.015f, 0.01f), Light = Rgb(1.00f, 0.65f, 0.50f), Heading = "#FFE3D6", Danger = "#FF9C9C" },
                [TerminalTheme.Vapor] = new TerminalPalette { Text = Rgb(1.00f, 0.49f, 0.91f), Dark = Rgb(0.25f, 0.06f, 0.33f), Background = Rgb(0.05f, 0.02f, 0.07f), Light = Rgb(0.95f, 0.70f, 1.00f), Money = "#FFE66B", Good = "#7DFFC8", Info = "#7DE3FF", Time = "#B9A6FF" },
                [TerminalTheme.Mono] = new TerminalPalette { Text = Rgb(0.91f, 0.91f, 0.91f), Dark = Rgb(0.25f, 0.25f, 0.25f), Background = Rgb(0.04f, 0.04f, 0.04f), Light = Rgb(1.00f, 1.00f, 1.00f) },
            };
        /// <summary>
        /// Before Apply has bound the setting, this falls back to the Original palette. ModernPages
        /// is false until then.
        /// </summary>
        internal static TerminalPalette Palette => Palettes[_theme != null ? _theme.Value : TerminalTheme.Original];
        internal static bool ModernPages => _style != null && _style.Value != TerminalStyle.Classic;

        static ConfigEntry<TerminalTheme> _theme;
        static ConfigEntry<TerminalStyle> _style;
        /// <summary>
        /// The settings are bound before the SettingChanged handlers are attached. If a setting
        /// changes before any terminal has started, Restyle returns early and ReadGameLook applies
        /// it later.
        /// </summary>
        internal static void Apply(Harmony h, ConfigFile config)
        {
            _theme = config.Bind("Terminal", "Theme", TerminalTheme.Original,
                "The terminal's colors: Original is the game's green, then Amber, Ice, Company, Vapor and Mono. Prices, bonuses and dangers get colors that stand out on each. It's also in the game's Settings menu.");
            _style = config.Bind("Terminal", "Style", TerminalStyle.Modern,
                "How the terminal looks: Modern draws the moons list and the store as tables, with weather colors and bonus icons. Compact is Modern with smaller text, so more fits, and Retro is Modern in capitals. Classic is TerminalFormatter's own pages in the game's text. It's also in the game's Settings menu.");
            _theme.SettingChanged += (_, __) => Restyle();
            _style.SettingChanged += (_, __) => Restyle();

            h.PatchAll(typeof(TerminalLook));
            SettingsRows.Add(h, "Terminal theme:", _theme);
            SettingsRows.Add(h, "Terminal style:", _style);
        }
        // An opaque colour from 0-1 channels.
        static Color Rgb(float r, float g, float b) => new Color(r, g, b, 1f);
        static Color WithAlpha(Color color, float alpha) => new Color(color.r, color.g, color.b, alpha);

        // --- the screen itself ---

        // A graphic the theme repaints: the game's own colour to hand back, and which
        // palette colour it takes.
        sealed class Part
        {
            internal Graphic Graphic;
            internal Color Original;
            internal Func<TerminalPalette, Color> Themed;
        }
        static readonly List<Part> Parts = new List<Part>();
        static Terminal _terminal;                 // for turning the look back off
        static Color _caret, _selection, _light;   // everything the game set for itself, to hand back

        internal static bool DrewModernPage;

        /// <summary>
        /// Runs as a late postfix, so it records colours after earlier Start postfixes have run.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(Terminal), "Start")]
        static void ReadGameLook(Terminal __instance)
        {
            _terminal = __instance;
            // Cleared so a new terminal never keeps graphics recorded from an earlier one.
            Parts.Clear();
            var input = __instance.screenText;
            AddPart(input.textComponent, p => p.Text);
            AddPart(input.placeholder, p => p.Text);

            // The top-right text and the plate behind it.
            AddPart(__instance.topRightText, p => p.Text);
            // The plate is the Image on the parent of topRightText. The guard is needed because
            // reaching the parent needs a non-null text, while AddPart itself only skips null
            // graphics.
            if (__instance.topRightText != null)
                AddPart(__instance.topRightText.transform.parent.GetComponent<Image>(), p => p.Dark);

            // The scrollbar and its handle.
            if (__instance.scrollBarVertical != null)
            {
                AddPart(__instance.scrollBarVertical.GetComponent<Image>(), p => p.Dark);
                // The handle is optional; a missing handleRect passes null, which AddPart ignores.
                AddPart(__instance.scrollBarVertical.handleRect != null
                    ? __instance.scrollBarVertical.handleRect.GetComponent<Image>() : null, p => p.Dark);
            }

            // The cover and the animation shown while a code is broadcast.
            var main = __instance.terminalUIScreen != null ? __instance.terminalUIScreen.transform.Find("MainContainer") : null;
            // These children are found by name under MainContainer, and any that are absent are
            // skipped.
            if (main != null)
            {
                AddPart(main.Find("BlackCover")?.GetComponent<Graphic>(), p => p.Background);
                AddPart(main.Find("CodeBroadcastAnim/Image")?.GetComponent<Graphic>(), p => p.Dark);
                AddPart(main.Find("CodeBroadcastAnim/Icon")?.GetComponent<Graphic>(), p => p.Text);
                AddPart(main.Find("CodeBroadcastAnim/Text (TMP)")?.GetComponent<Graphic>(), p => p.Text);
            }

            // These must be recorded before Restyle changes them, because Restyle restores and
            // scales from them every time.
            _caret = input.caretColor;
            _selection = input.selectionColor;
            _light = __instance.terminalLight != null ? __instance.terminalLight.color : Color.white;
            _fontSize = input.textComponent.fontSize;
            // If the placeholder isn't a TMP_Text, the main text's size stands in for it.
            _placeholderSize = input.placeholder is TMP_Text placeholder ? placeholder.fontSize : _fontSize;
            _lineSpacing = input.textComponent.lineSpacing;
            _letterSpacing = input.textComponent.characterSpacing;
            _fontStyle = input.textComponent.fontStyle;
            // Applies the saved theme and style to the new terminal straight away.
            Restyle();
        }
        static void AddPart(Graphic graphic, Func<TerminalPalette, Color> themed)
        {
            // The colour a graphic has when it is registered is the one Original hands back.
            if (graphic != null) Parts.Add(new Part { Graphic = graphic, Original = graphic.color, Themed = themed });
        }

        // Compact: smaller text and tighter lines, so more fits on the screen.
        const float CompactSize = 0.85f;
        const float CompactSpacing = -8f;
        // Retro: wider letter spacing, in capitals.
        const float RetroLetters = 2f;
        static float _fontSize, _placeholderSize, _lineSpacing, _letterSpacing;
        static FontStyles _fontStyle;

        static void Restyle()
        {
            // Nothing has been recorded until a terminal has started.
            if (_terminal == null) return;
            try
            {
                bool off = _theme.Value == TerminalTheme.Original;
                var palette = Palette;
                foreach (var part in Parts)
                    if (part.Graphic != null)
                        part.Graphic.color = off ? part.Original : WithAlpha(part.Themed(palette), part.Original.a);

                var input = _terminal.screenText;
                // The caret takes the text colour, keeping the game's alpha.
                input.customCaretColor = true;
                input.caretColor = off ? _caret : WithAlpha(palette.Text, _caret.a);
                // Selected text sits on the dark shade.
                input.selectionColor = off ? _selection : WithAlpha(palette.Dark, _selection.a);
                // The light the terminal casts into the room.
                if (_terminal.terminalLight != null)
                    _terminal.terminalLight.color = off ? _light : palette.Light;

                // Every style starts from the game's own text settings.
                float scale = 1f;
                // Modern and Classic keep the game's values. Compact with a recorded size of 20
                // and line spacing of 0 gives size 17 and line spacing -8.
                float lineSpacing = _lineSpacing;
                float letterSpacing = _letterSpacing;
                var style = _fontStyle;
                switch (_style.Value)
                {
                    case TerminalStyle.Compact:
                        scale = CompactSize;
                        lineSpacing += CompactSpacing;
                        break;
                    case TerminalStyle.Retro:
                        // Retro adds the UpperCase flag to the game's own style bits and widens
                        // the letter spacing by 2.
                        style |= FontStyles.UpperCase;
                        letterSpacing += RetroLetters;
                        break;
                }
                var text = input.textComponent;
                text.fontSize = _fontSize * scale;
                text.lineSpacing = lineSpacing;
                text.characterSpacing = letterSpacing;
                text.fontStyle = style;
                // The placeholder is scaled by the same factor from its own recorded size.
                if (input.placeholder is TMP_Text placeholder) placeholder.fontSize = _placeholderSize * scale;
                // StarMapUi is called after every successful restyle, whichever setting changed.
                StarMapUi.OnThemeChanged();
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so a failed restyle doesn't escape the
                // SettingChanged handler or the Start postfix.
                Plugin.Log.LogWarning("TerminalLook: couldn't restyle the terminal: " + e.Message);
            }
        }
    }
}
