// Stand-in for the BaconCards mod (GUID "baconcards"): moons in tiers, some locked, with route prices
// raised by curses and lowered by the run's fuel discounts, and a run state holding the quota cards'
// scrap bonuses, fuel discounts and clear-skies days. All of it is plain state the host or a test
// sets. Only what this project's plug-in reaches by reflection.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace BaconCards
{
    [BepInPlugin("baconcards", "BaconCards", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }

    // Moons are named by their numberless names, in any case.
    public static class Moons
    {
        public static readonly Dictionary<string, int> Tiers = new(StringComparer.OrdinalIgnoreCase);
        public static readonly HashSet<string> Locked = new(StringComparer.OrdinalIgnoreCase);
        // A cursed moon's route costs this many percent more.
        public static readonly Dictionary<string, int> Curses = new(StringComparer.OrdinalIgnoreCase);
        // One colour per tier, tier 0 first.
        public static Color[] TierColors =
        {
            new(0.6f, 0.9f, 0.6f), new(0.45f, 0.75f, 1f), new(0.8f, 0.55f, 1f), new(1f, 0.7f, 0.3f), new(1f, 0.35f, 0.35f),
        };
        // Moons the game leaves out altogether.
        public static string[] LeftOut = new string[0];

        public static int TierOf(string moon) => moon != null && Tiers.TryGetValue(moon, out int tier) ? tier : 0;

        public static bool IsLocked(string moon) => moon != null && Locked.Contains(moon);

        public static string NameOf(SelectableLevel level) =>
            level == null ? null : Regex.Replace(level.PlanetName ?? "", @"^[\d\s\-]+", "").Trim();

        // The route price after the moon's curse and the run's fuel discount.
        public static int DiscountedPrice(string moon, int price)
        {
            int curse = moon != null && Curses.TryGetValue(moon, out int c) ? c : 0;
            int discount = Client.Run?.FuelDiscount(moon) ?? 0;
            return Math.Max(0, (int)Math.Round(price * (100 + curse) / 100.0 * (100 - discount) / 100.0));
        }
    }

    public class RunState
    {
        public int ClearSkiesDays;
        // Percent more scrap value on a moon, and percent off its route, from the run's cards.
        public readonly Dictionary<string, int> ScrapBonuses = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, int> FuelDiscounts = new(StringComparer.OrdinalIgnoreCase);

        public int ScrapBonus(string moon) => moon != null && ScrapBonuses.TryGetValue(moon, out int b) ? b : 0;
        public int FuelDiscount(string moon) => moon != null && FuelDiscounts.TryGetValue(moon, out int d) ? d : 0;
    }

    public static class Client
    {
        // The current run; null between runs.
        public static RunState Run = new();
    }
}
