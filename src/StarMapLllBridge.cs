/*
 * Gathers per-moon data for the star map from two optional mods and returns neutral values (a
 * default LllMoonFlags or false) when a mod is absent, the level is null, or any lookup throws.
 * Each public entry point checks the plugin and the level, then calls a NoInlining stub inside a
 * try/catch. ReadLll fills flag fields from the extended level and adds an interiors summary. That
 * summary is memoized per extended level in a shared dictionary that is cleared whenever the day
 * count changes. A shared stopwatch adds up the time spent building summaries across all calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ZenlaVex
{
    // Optional layers for the star map: Lethal Level Loader (route price, etc.) and TerminalUtils
    // (hidden/company flags). Each provider is checked for on every call; the code that touches its
    // types is JIT-compiled lazily inside a NoInlining stub, so builds without the mod load and run fine.
    internal static class StarMapLllBridge
    {
        /// <summary>
        /// Checks the loaded-plugin table by GUID on every access; the result is never cached.
        /// </summary>
        internal static bool HasLll =>
            Chainloader.PluginInfos.ContainsKey("imabatby.lethallevelloader");

        internal static bool HasTerminalUtils =>
            Chainloader.PluginInfos.ContainsKey("mrov.TerminalUtils");

        internal static LllMoonFlags ReadLll(SelectableLevel level)
        {
            // A default struct has Found false, which tells callers that no data was read.
            if (level == null || !HasLll) return default;
            try { return ReadLllDirect(level); }
            catch { return default; }
        }

        // The ExtendedLevel / ExtendedContent type references live only here, behind a NoInlining
        // boundary: this method throws on its first JIT attempt when LLL is absent (the type
        // load fails), and since it is never inlined at the ReadLll call site, that failure stays in
        // the catch above instead of hitting the caller's own frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static LllMoonFlags ReadLllDirect(SelectableLevel level)
        {
            // Any moon that LLL does not track comes back as default, the same as when the mod is
            // missing.
            if (!LethalLevelLoader.LevelManager.TryGetExtendedLevel(level,
                    out LethalLevelLoader.ExtendedLevel ext, LethalLevelLoader.ContentType.Any)
                || ext == null)
                return default;

            // A failure while reading tags only leaves this flag false; the other fields are still
            // filled and returned.
            bool companyTagged = false;
            try
            {
                var tags = ext.ContentTags;
                if (tags != null)
                foreach (var tag in tags)
                {
                    var tagName = tag != null ? tag.contentTagName : null;
                    if (string.IsNullOrEmpty(tagName)) continue;
                    // Case-insensitive substring match, so a tag such as "Sellable" or
                    // "CompanyMoon" counts, and the first match ends the scan.
                    if (tagName.IndexOf("company", StringComparison.OrdinalIgnoreCase) >= 0
                        || tagName.IndexOf("sell", StringComparison.OrdinalIgnoreCase) >= 0)
                    { companyTagged = true; break; }
                }
            }
            catch { }

            var flags = new LllMoonFlags
            {
                Found = true,
                NumberlessName = ext.NumberlessPlanetName,
                ModName = ext.ModName,
                AuthorName = ext.AuthorName,
                UniqueId = ext.UniqueIdentificationName,
                IsCustomMod = ext.ContentType == LethalLevelLoader.ContentType.Custom,
                IsCompanyTagged = companyTagged,
                RoutePrice = ext.RoutePrice,
                IsHidden = ext.IsRouteHidden,
                IsLocked = ext.IsRouteLocked,
                IsRemoved = ext.IsRouteRemoved,
                RouteNode = ext.RouteNode,
                ConfirmNode = ext.RouteConfirmNode,
            };
            // Stays null when no interior reaches 2%, or when the flow query fails.
            flags.InteriorsSummary = InteriorsOf(ext);
            return flags;
        }

        // Dungeon composition, ExtendedLevel -> summary. Memoized per moon (cleared on a new day, so
        // the day's random flow picks stay live without re-querying every frame).
        private static string InteriorsOf(LethalLevelLoader.ExtendedLevel ext)
        {
            var round = StartOfRound.Instance;
            // Without a round or stats, -1 is used as the day key, so the cache still works and is
            // only cleared when that key changes.
            int day = round != null && round.gameStats != null ? round.gameStats.daysSpent : -1;
            if (day != _interiorsDay) { InteriorsCache.Clear(); _interiorsDay = day; }
            // A cached null also returns here, so a failed or empty summary is not retried until
            // the day changes.
            if (InteriorsCache.TryGetValue(ext, out var cached)) return cached;
            string result = null;
            InteriorsClock.Start();
            try
            {
                var flows = LethalLevelLoader.DungeonManager.GetValidExtendedDungeonFlows(ext, false);
                long total = 0;
                var parts = new List<(string name, int rarity)>();
                foreach (var flow in flows)
                {
                    // Flows with zero or negative rarity are ignored and do not count toward the
                    // total.
                    if (flow is null || flow.rarity <= 0 || flow.extendedDungeonFlow == null) continue;
                    var name = flow.extendedDungeonFlow.DungeonName;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    parts.Add((name.Trim(), flow.rarity));
                    total += flow.rarity;
                }
                if (total > 0 && parts.Count > 0)
                {
                    // Sorted by rarity in descending order, so the loop below sees the largest
                    // shares first.
                    parts.Sort((a, b) => b.rarity.CompareTo(a.rarity));
                    var bits = new List<string>();
                    for (int i = 0; i < Math.Min(3, parts.Count); i++)
                    {
                        // Shares are taken of the total over all valid flows, not just the top
                        // three. For example, rarities 300, 100 and 100 give a total of 500 and
                        // produce "A 60%, B 20%, C 20%".
                        int pct = (int)Math.Round(100.0 * parts[i].rarity / total);
                        // The list is sorted, so every later entry is at most this small, and
                        // stopping here drops all of them.
                        if (pct < 2) break;
                        bits.Add($"{parts[i].name} {pct}%");
                    }
                    if (bits.Count > 0) result = string.Join(", ", bits);
                }
            }
            catch { }
            // This runs after the catch, so the clock stops even when the query throws; its
            // elapsed time keeps growing across calls.
            InteriorsClock.Stop();
            InteriorsCache[ext] = result;
            return result;
        }

        internal static bool IsHiddenByTerminalUtils(SelectableLevel level)
        {
            if (level == null || !HasTerminalUtils) return false;
            try { return IsHiddenDirect(level); }
            catch { return false; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsHiddenDirect(SelectableLevel level)
        {
            return MrovLib.LevelHelper.IsHidden(level);
        }

        internal static bool IsCompanyByTerminalUtils(SelectableLevel level)
        {
            if (level == null || !HasTerminalUtils) return false;
            try { return IsCompanyDirect(level); }
            catch { return false; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsCompanyDirect(SelectableLevel level)
        {
            // Contains is only reached when the collection is non-null.
            return MrovLib.LevelHelper.CompanyMoons != null
                   && MrovLib.LevelHelper.CompanyMoons.Contains(level);
        }

        private static readonly Dictionary<LethalLevelLoader.ExtendedLevel, string> InteriorsCache = new();
        /// <summary>
        /// Starts below every possible key, including -1, so the first call always clears the cache
        /// and records the current day.
        /// </summary>
        private static int _interiorsDay = int.MinValue;

        // Time spent on LLL interior lookups.
        internal static readonly System.Diagnostics.Stopwatch InteriorsClock = new();
    }

    // What ReadLll read for one level; the default value (Found false) means nothing was read.
    internal struct LllMoonFlags
    {
        internal bool Found;
        internal string NumberlessName, ModName, AuthorName, UniqueId, InteriorsSummary;
        internal bool IsCustomMod, IsCompanyTagged, IsHidden, IsLocked, IsRemoved;
        internal int RoutePrice;
        internal TerminalNode RouteNode, ConfirmNode;
    }
}
