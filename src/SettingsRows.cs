using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace ZenlaVex;

// Adds one dropdown per registered setting to the game's settings menus, in the main menu and the pause
// menu. Each row is a clone of the motion blur row, moved below it, with its caption and options swapped.
internal static class SettingsRows
{
    // The first new row sits this far below the motion blur row.
    private const float FirstRowBelowMotionBlur = -145f;
    /// <summary>
    /// Used when the measured spacing is MinRowGap or less.
    /// </summary>
    private const float DefaultRowGap = 55f;
    private const float MinRowGap = 30f;
    /// <summary>
    /// Shared by both menus; each menu's Start clones every registered row.
    /// </summary>
    private static readonly List<Row> Rows = new();
    private static bool _patched;

    // Registers a dropdown for an enum setting; the settings menus are patched on the first call.
    internal static void Add<T>(Harmony h, string caption, ConfigEntry<T> entry) where T : struct, Enum
    {
        // The dropdown index is written back as the enum's numeric value, so the enum's values
        // must run 0, 1, 2… in declaration order.
        Rows.Add(new Row
        {
            Caption = caption,
            Options = Enum.GetNames(typeof(T)).ToList(),
            Get = () => Convert.ToInt32(entry.Value),
            Set = value => entry.Value = (T)Enum.ToObject(typeof(T), value)
        });
        // Patched once. A row added after a menu has started only appears the next time that menu
        // starts.
        if (_patched) return;
        h.PatchAll(typeof(SettingsRows));
        _patched = true;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(MenuManager), "Start")]
    private static void AddToMainMenu() => AddToSettings();

    // The pause menu has its own settings list, so it needs the rows too.
    [HarmonyPostfix, HarmonyPatch(typeof(QuickMenuManager), "Start")]
    private static void AddToPauseMenu() => AddToSettings();

    private static void AddToSettings()
    {
        // Includes inactive objects. Without a motion blur row nothing is added.
        var source = UnityEngine.Object.FindObjectsOfType<SettingsOption>(true).FirstOrDefault(option => option.optionType == SettingsOptionType.MotionBlur);
        if (source == null) return;
        float gap = RowGap(source);
        for (int i = 0; i < Rows.Count; i++)
        {
            var spec = Rows[i];
            var row = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent);
            row.name = "ZenlaVex " + spec.Caption.TrimEnd(':');
            // Removed at once, so the clone never acts as, or is found as, a motion blur option.
            UnityEngine.Object.DestroyImmediate(row.GetComponent<SettingsOption>());
            // The clone keeps the source's resting place, which folds every row together; step each one down the menu.
            ((RectTransform)row.transform).anchoredPosition += new Vector2(0f, FirstRowBelowMotionBlur - i * gap);
            // Place each row right after the source, in list order.
            row.transform.SetSiblingIndex(source.transform.GetSiblingIndex() + 1 + i);
            var label = row.transform.Find("Label2")?.GetComponent<TMP_Text>();
            if (label != null) label.text = spec.Caption;
            var dropdown = row.GetComponent<TMP_Dropdown>();
            // A fresh event drops the listeners copied from the motion blur row, so changing this
            // row leaves motion blur alone.
            dropdown.onValueChanged = new TMP_Dropdown.DropdownEvent();
            dropdown.ClearOptions();
            dropdown.AddOptions(spec.Options);
            dropdown.SetValueWithoutNotify(spec.Get()); // no callback, a new row must never write over its value
            // spec is declared inside the loop, so each listener writes its own setting.
            dropdown.onValueChanged.AddListener(value => spec.Set(value));
        }
    }

    // The spacing between the motion blur row and the camera shake row in the same list, or a default
    // when that row is missing or the spacing is too small.
    private static float RowGap(SettingsOption source)
    {
        var below = source.transform.parent.GetComponentsInChildren<SettingsOption>(true)
            .FirstOrDefault(option => option.optionType == SettingsOptionType.CameraShake && option.transform.parent == source.transform.parent);
        // Measured only among siblings of the motion blur row, as an absolute difference in
        // anchored y.
        var gap = below == null ? 0f : Mathf.Abs(below.transform.GetComponent<RectTransform>().anchoredPosition.y - source.transform.GetComponent<RectTransform>().anchoredPosition.y);
        // Rows 25 apart, for example, fall back to 55.
        return gap > MinRowGap ? gap : DefaultRowGap;
    }

    private sealed class Row
    {
        internal string Caption;
        internal List<string> Options;
        internal Func<int> Get;
        internal Action<int> Set;
    }
}
