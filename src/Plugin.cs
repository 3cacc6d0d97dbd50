/*
 * Entry point for the plugin. Awake stores the logger and stays off when a BaconFixer older than
 * 2.0.0 is loaded. Otherwise it runs each feature's patching step in order through Apply, so a
 * step that throws only logs a warning. Steps that need optional plugins first check Chainloader
 * and then call a separate NoInlining method, which keeps those plugins' types out of the checking
 * method.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace ZenlaVex;

[BepInPlugin("zenlavex", "ZenlaVex", "1.3.0")]
[BepInDependency("baconfixer", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("mrov.WeatherRegistry", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("TerminalFormatter", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("mrov.TerminalUtils", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    internal const string Guid = "zenlavex";
    internal const string Version = "1.3.0";
    private const string BaconFixerGuid = "baconfixer";
    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;

        if (Chainloader.PluginInfos.TryGetValue(BaconFixerGuid, out var fixer) && fixer.Metadata.Version.Major < 2)
        {
            Log.LogWarning($"BaconFixer {fixer.Metadata.Version} already has these terminal extras, so ZenlaVex stays off. Update BaconFixer to 2.0.0 or later.");
            return;
        }

        // One Harmony instance under the plugin's id is shared by every step.
        var harmony = new Harmony(Guid);
        Apply(nameof(WeatherMultiplierDisplay), () => WeatherMultiplierDisplay.Apply(harmony));
        // SortBonus runs before TerminalHelp because SortBonus.Apply sets
        // TerminalHelp.SortBonusAdded, and that flag must be set before TerminalHelp is patched.
        Apply(nameof(SortBonus), () => ApplySortBonus(harmony));
        Apply(nameof(TerminalHelp), () => harmony.PatchAll(typeof(TerminalHelp)));
        Apply(nameof(TerminalQuality), () => TerminalQuality.Apply(harmony, Config));
        Apply(nameof(TerminalLook), () => TerminalLook.Apply(harmony, Config));
        Apply(nameof(StarMap), () => StarMap.Apply(harmony, Config));
        Apply(nameof(PageColors), () => PageColors.Apply(harmony));
        Apply(nameof(ModernPages), () => ApplyModernPages(harmony));
        Apply(nameof(ShipScreen), () => harmony.PatchAll(typeof(ShipScreen)));
        Log.LogInfo($"ZenlaVex {Version} loaded");
    }

    private static void ApplyModernPages(Harmony h)
    {
        if (Chainloader.PluginInfos.ContainsKey("mrov.TerminalUtils") && Chainloader.PluginInfos.ContainsKey("TerminalFormatter"))
            PatchModernPages(h);
    }

    /// <summary>
    /// NoInlining keeps the call to ModernPages inside its own method, so it is only compiled once
    /// the plugin check has passed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void PatchModernPages(Harmony h) => ModernPages.Apply(h);

    // SortBonus needs both TerminalUtils and WeatherRegistry.
    private static void ApplySortBonus(Harmony h)
    {
        if (Chainloader.PluginInfos.ContainsKey("mrov.TerminalUtils") && Chainloader.PluginInfos.ContainsKey("mrov.WeatherRegistry"))
            PatchSortBonus(h);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void PatchSortBonus(Harmony h) => SortBonus.Apply(h);

    // Apply one patching step, so a single changed game method can't take the others down with it.
    private static void Apply(string name, System.Action step)
    {
        // Only the exception message is logged, and the remaining steps still run.
        try { step(); }
        catch (System.Exception e) { Log.LogWarning($"{name} failed: {e.Message}"); }
    }
}
