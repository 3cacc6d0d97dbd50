// Stand-in for the GeneralImprovements mod (GUID "ShaosilGaming.GeneralImprovements"): its terminal
// command history. Each command submitted is remembered, and the up and down arrow keys put the
// previous or next one back on the screen as the typed text. Only what this project's plug-in calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using GeneralImprovements.Patches;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GeneralImprovements
{
    [BepInPlugin("ShaosilGaming.GeneralImprovements", "GeneralImprovements", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("ShaosilGaming.GeneralImprovements");
            harmony.Patch(AccessTools.Method(typeof(Terminal), "Update"),
                postfix: new HarmonyMethod(typeof(TerminalPatch), nameof(TerminalPatch.Update)));
            harmony.Patch(AccessTools.Method(typeof(Terminal), nameof(Terminal.OnSubmit)),
                prefix: new HarmonyMethod(typeof(TerminalPatch), nameof(TerminalPatch.RememberCommand)));
        }
    }
}

namespace GeneralImprovements.Patches
{
    public static class TerminalPatch
    {
        // The commands submitted, oldest first.
        public static readonly List<string> History = new();
        // The command on the screen; History.Count for a fresh line.
        private static int _at;

        // Runs after the terminal's Update. Not inlined, so patches on it run.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Update(Terminal __instance)
        {
            var keyboard = Keyboard.current;
            if (keyboard == null || !__instance.terminalInUse || History.Count == 0) return;
            int step = keyboard.upArrowKey.wasPressedThisFrame ? -1 : keyboard.downArrowKey.wasPressedThisFrame ? 1 : 0;
            if (step == 0) return;
            _at = Mathf.Clamp(_at + step, 0, History.Count);
            string command = _at < History.Count ? History[_at] : "";
            string text = __instance.screenText.text;
            __instance.screenText.text = text.Substring(0, Math.Max(0, text.Length - __instance.textAdded)) + command;
            __instance.textAdded = command.Length;
            __instance.currentText = __instance.screenText.text;
        }

        // Runs before the terminal reads a submitted command.
        public static void RememberCommand(Terminal __instance)
        {
            if (!__instance.terminalInUse || __instance.textAdded <= 0) return;
            string text = __instance.screenText.text;
            string typed = text.Substring(Math.Max(0, text.Length - __instance.textAdded)).Trim();
            if (typed.Length > 0 && (History.Count == 0 || History[^1] != typed)) History.Add(typed);
            _at = History.Count;
        }
    }
}
