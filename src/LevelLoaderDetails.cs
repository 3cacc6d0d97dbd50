/*
 * Builds a one-line "INTERIOR:" summary of a level's possible dungeon interiors from
 * LethalLevelLoader data, giving each interior's share of the total rarity weight. Installed
 * reports whether that plugin is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using LethalLevelLoader;

namespace ZenlaVex;

internal static class LevelLoaderDetails
{
    private const int MinInteriorPercent = 1;

    internal static bool Installed =>
        Chainloader.PluginInfos.ContainsKey("imabatby.lethallevelloader");

    internal static string Interiors(SelectableLevel level)
    {
        if (!LevelManager.TryGetExtendedLevel(level, out var extendedLevel, ContentType.Any))
        {
            return null;
        }

        var flows = DungeonManager.GetValidExtendedDungeonFlows(extendedLevel, false);
        // Summing as long keeps large rarity weights from overflowing int.
        var total = flows.Sum(flow => (long)flow.rarity);
        // Returns null when no flow has positive weight, which also avoids dividing by zero below.
        if (total <= 0)
        {
            return null;
        }

        var entries = new List<string>();
        var remaining = 100;
        foreach (var flow in flows.OrderByDescending(flow => flow.rarity))
        {
            // Example: rarities 300, 100 and 1 give a total of 401, so the shares are 75%, 25% and
            // 0%.
            var percent = (int)Math.Round(100d * flow.rarity / total);
            // Flows are sorted descending, so once one share rounds below 1%, every later share
            // does too.
            if (percent < MinInteriorPercent)
            {
                break;
            }

            entries.Add($"{flow.extendedDungeonFlow.DungeonName.Trim()} {percent}%");
            remaining -= percent;
        }

        // Only flows left out above make up "others"; a rounding remainder alone doesn't.
        if (remaining > 0 && entries.Count < flows.Count)
        {
            entries.Add($"others {remaining}%");
        }

        return "INTERIOR: " + string.Join(", ", entries);
    }
}
