using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TerminalUtils;
using TerminalUtils.Definitions;

namespace ZenlaVex;

// "sort Bonus" orders the moons list by each moon's current weather multipliers, value times amount,
// best first. A moon without a WeatherRegistry weather scores 1.
internal sealed class SortBonus : SortInfoType<SelectableLevel>
{
    /// <summary>
    /// Only Register creates it; "Bonus" is the name the sort is known by.
    /// </summary>
    private SortBonus() : base("Bonus")
    {
    }

    /// <summary>
    /// Ties keep their input order. Moons without weather score 1, so they sit between bonus moons
    /// and penalty moons.
    /// </summary>
    public override List<SelectableLevel> Sort(List<SelectableLevel> inputList) =>
        inputList.OrderByDescending(Score).ToList();

    private static float Score(SelectableLevel level)
    {
        if (!RegistryWeather.TryGet(level, out _, out _, out float value, out float amount)) return 1f;
        return value * amount;
    }

    // Registers the sort after TerminalUtils registers its own info types.
    // Called from Plugin behind a loaded-plugin check, so TerminalUtils is only touched when it is there.
    internal static void Apply(Harmony h)
    {
        var target = AccessTools.Method(typeof(TerminalUtils.TerminalManager), "RegisterLocalInfoTypes");
        if (target == null)
        {
            Plugin.Log.LogWarning("SortBonus: TerminalUtils layout changed, skipping");
            return;
        }
        h.Patch(target, postfix: new HarmonyMethod(typeof(SortBonus), nameof(Register)));
        // Set only once the patch is in place, so the help line appears only when the sort can
        // exist.
        TerminalHelp.SortBonusAdded = true;
    }

    /// <summary>
    /// Indexer assignment, so a repeat registration replaces the entry instead of throwing.
    /// </summary>
    private static void Register() => TerminalUtils.TerminalManager.SortInfoTypes["Bonus"] = new SortBonus();
}
