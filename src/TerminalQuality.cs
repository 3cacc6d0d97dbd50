/*
 * Resizes the terminal's render texture, playerScreenTexHighRes, to a multiple of the size it had
 * when first seen. The Quality setting picks the multiple: 1 for Normal, up to 1.5 for High, and
 * the screen-height ratio for Max, never above that ratio. Sizing happens when the player begins
 * using the terminal, and EnsureSharpForStarMap lifts it to at least screen resolution while the
 * star map shows. Start and QuitTerminal put it back to 1x. That first-seen size must be recorded
 * before any resizing, since every later size is computed from it.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZenlaVex
{
    // The Quality setting; SettingsRows writes a dropdown's index back as the value.
    internal enum TerminalQualityLevel { Normal, High, Max }

    // The game renders the terminal into a texture at its own resolution, then the CRT
    // shader scales it up to the screen, so anything you make the terminal show is drawn
    // at that small size and stretched, and the vector map with it. Resizing the texture
    // makes the screen look sharp, with the map turning the resolution up while it's open.
    internal static class TerminalQuality
    {
        // 1.5x the stock screen: a step up in texture size and per-frame GPU cost.
        const float HighScale = 1.5f;
        static ConfigEntry<TerminalQualityLevel> _level;
        /// <summary>
        /// Recorded once, before the first resize, so every scale is taken from the game's own
        /// size.
        /// </summary>
        static int _normalWidth, _normalHeight; // 0 until first seen

        internal static void Apply(Harmony h, ConfigFile config)
        {
            // Checked before binding, so first is true only when no config file existed before
            // this run.
            bool first = !System.IO.File.Exists(config.ConfigFilePath);
            _level = config.Bind("Terminal", "Quality", TerminalQualityLevel.High,
                "How sharp the terminal is drawn. Normal is the game's own size, High is 1.5 times that (default), and Max matches your screen's height. Higher costs more frames while the terminal is open. It's also in the game's Settings menu.");
            // Carried over only on the first run, so a later choice in this mod's config is never
            // overwritten.
            if (first) CarryOverFromBaconFixer();

            h.PatchAll(typeof(TerminalQuality));
            SettingsRows.Add(h, "Terminal quality:", _level);
        }
        static void CarryOverFromBaconFixer()
        {
            string path = System.IO.Path.Combine(Paths.ConfigPath, "baconfixer.cfg");
            if (!System.IO.File.Exists(path)) return;
            // Opened with SaveOnConfigSet off, and its current value is used as the default, so a
            // missing key leaves this setting as it was.
            var theirs = new ConfigFile(path, false) { SaveOnConfigSet = false };
            _level.Value = theirs.Bind("Terminal", "Quality", _level.Value).Value;
        }

        // Keeps the texture at least at screen resolution while the star map is up.
        internal static void EnsureSharpForStarMap(Terminal terminal)
        {
            if (terminal == null || terminal.playerScreenTexHighRes == null) return;
            var tex = terminal.playerScreenTexHighRes;
            if (_normalHeight == 0) { _normalWidth = tex.width; _normalHeight = tex.height; }
            // Screen resolution, or the chosen level if that is higher.
            float screenScale = Mathf.Max(1f, (float)Screen.height / _normalHeight);
            SetSize(tex, Mathf.Max(ChosenScale(), screenScale));
        }

        // Applies a changed Quality setting right away.
        internal static void RefreshQuality(Terminal terminal)
        {
            // Does nothing until a size has been recorded, since ChosenScale divides by it.
            if (terminal == null || terminal.playerScreenTexHighRes == null || _normalHeight == 0) return;
            SetSize(terminal.playerScreenTexHighRes, ChosenScale());
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Terminal), "BeginUsingTerminal")]
        static void Sharpen(Terminal __instance)
        {
            var tex = __instance.playerScreenTexHighRes;
            if (_normalHeight == 0) { _normalWidth = tex.width; _normalHeight = tex.height; }
            // Over the star map (full or briefing) the texture goes to screen resolution;
            // otherwise it's the level's own scale.
            if (StarMapUi.IsFullView || StarMapUi.IsBriefing) { EnsureSharpForStarMap(__instance); return; }
            SetSize(tex, ChosenScale());
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Terminal), "QuitTerminal")]
        static void PutBackOnQuit(Terminal __instance) => PutBack(__instance);

        [HarmonyPostfix, HarmonyPatch(typeof(Terminal), "Start")]
        static void PutBackOnStart(Terminal __instance) => PutBack(__instance);

        // Back to the game's own size.
        static void PutBack(Terminal terminal)
        {
            // Does nothing if no size was ever recorded, since then the texture was never resized.
            if (_normalHeight != 0) SetSize(terminal.playerScreenTexHighRes, 1f);
        }

        static float ChosenScale()
        {
            // The ratio is never below 1. With a recorded height of 600: on a 1080 screen, High
            // gives 1.5 and Max 1.8. On a 720 screen, both give 1.2.
            float screenScale = Mathf.Max(1f, (float)Screen.height / _normalHeight);
            switch (_level.Value)
            {
                case TerminalQualityLevel.High: return Mathf.Min(HighScale, screenScale);
                case TerminalQualityLevel.Max:  return screenScale;
                default:                        return 1f;
            }
        }

        static void SetSize(RenderTexture texture, float scale)
        {
            // A recorded width of 800 at scale 1.5 gives 1200.
            int w = Mathf.RoundToInt(_normalWidth * scale);
            int h = Mathf.RoundToInt(_normalHeight * scale);
            // A texture already at the target size is left alone, so it isn't released and
            // recreated on every call.
            if (texture.width == w && texture.height == h) return;
            texture.Release(); // size changes only take once it releases
            texture.width = w; texture.height = h;
        }
    }
}
