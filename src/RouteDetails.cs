using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZenlaVex;

// The facts a moon's route page shows, as plain strings. Each returns null when its facts can't be had.
internal static class RouteDetails
{
    // The share of an item's value counted in the loot estimate.
    private const float ScrapValueScale = 0.4f;
    // The two moons that buy scrap.
    private const string CompanyLevel = "CompanyBuildingLevel";
    private const string GaletryLevel = "GaletryLevel";
    private const string CompanyHeader = "The Company // Buying at";
    private const string CompanyAndGaletryHeader = "The Company and Galetry // Buying at";

    // The current buying rate, for the moons that buy scrap.
    internal static string Selling(SelectableLevel level)
    {
        // Matched on the level's asset name, not its display name.
        if (level.name != CompanyLevel && level.name != GaletryLevel) return null;
        // A rate of 0.8 shows as "buying at 80%".
        return $"SELLS SCRAP: buying at {Mathf.RoundToInt(StartOfRound.Instance.companyBuyingRate * 100)}%";
    }

    // Names Galetry beside the Company in the buying header when the game has it.
    internal static string NameSellingMoons(string text)
    {
        if (!HasGaletry()) return text;
        return text.Replace(CompanyHeader, CompanyAndGaletryHeader);
    }

    internal static string SellingMoons() => HasGaletry() ? "The Company and Galetry" : "The Company";

    /// <summary>
    /// Scans every level on each call; null entries are skipped.
    /// </summary>
    private static bool HasGaletry() => StartOfRound.Instance.levels.Any(level => level != null && level.name == GaletryLevel);

    // A rough scrap estimate: the rarity-weighted average item value times the average item count.
    // valueBonus and amountBonus are the weather's multipliers.
    internal static string Loot(SelectableLevel level, float valueBonus, float amountBonus)
    {
        // No scrap list, or a maxScrap of zero or less, gives no estimate.
        if (level.spawnableScrap == null || level.maxScrap <= 0) return null;
        float totalRarity = 0f, weightedValue = 0f;
        foreach (var entry in level.spawnableScrap)
        {
            // Null items and rarity of zero or less are left out, so they don't pull the average
            // down.
            if (entry?.spawnableItem == null || entry.rarity <= 0) continue;
            totalRarity += entry.rarity;
            weightedValue += entry.rarity * (entry.spawnableItem.minValue + entry.spawnableItem.maxValue) / 2f;
        }
        if (totalRarity <= 0) return null;
        // With minScrap 10, maxScrap 14 and amountBonus 1.5, items = 12 × 1.5 = 18. At an average
        // value of 95, 18 × 95 × 0.4 = 684, which rounds to $680.
        float items = (level.minScrap + level.maxScrap) / 2f * amountBonus;
        // Rounded to the nearest ten.
        int value = Mathf.RoundToInt(items * (weightedValue / totalRarity) * ScrapValueScale * valueBonus / 10f) * 10;
        return $"LOOT: about ${value} ({Mathf.RoundToInt(items)} items)";
    }

    // How long a moon's day runs, in minutes, from the game's clock settings.
    // A moon with no clock says so instead.
    internal static string DayLength(SelectableLevel level)
    {
        var day = TimeOfDay.Instance;
        // Zero or negative speeds would divide by zero. This check runs before planetHasTime, so
        // such a moon gets null, not "no clock here".
        if (day == null || level.DaySpeedMultiplier <= 0 || day.globalTimeSpeedMultiplier <= 0) return null;
        if (!level.planetHasTime) return "DAY LENGTH: no clock here"; // there is no day to time
        // With totalTime 1000, no offset and both speeds 1: (1000 - 100) / 60 = 15 min.
        float minutes = (day.totalTime - 100f - level.OffsetFromGlobalTime) / level.DaySpeedMultiplier / day.globalTimeSpeedMultiplier / 60f;
        return "DAY LENGTH: " + minutes.ToString("0.#", CultureInfo.InvariantCulture) + " min";
    }
}
