/*
 * Keeps a case-insensitive set of charted moon short names for each save, loaded lazily from a
 * JSON file in the star map config folder and rewritten in full after every change. Every public
 * member first calls EnsureLoaded, then looks up the set stored under CurrentSaveKey. Any change
 * that adds or removes names calls Save and then StarMapUi.MarkLayoutChanged. SignaturePart turns
 * the current set into a sorted string, so callers can tell when the set has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZenlaVex
{
    /// <summary>
    /// Per-save memory of moons the player has been routed to. Keyed by the
    /// GameNetworkManager save file name.
    /// </summary>
    internal static class StarMapDiscovery
    {
        /// <summary>
        /// Maps each save key to its moon names. The dictionary and every set ignore case, so "Vow"
        /// and "vow" count once, and save keys that differ only by case share one set.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> BySave =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set before the file is read, so a missing or unreadable file is tried only once per
        /// session. After that, BySave holds whatever was read, or nothing.
        /// </summary>
        private static bool _loaded;

        private static string FilePath => Path.Combine(StarMapCustom.ConfigDir, "discovered_moons.json");

        internal static string CurrentSaveKey
        {
            get
            {
                // Any exception while reading the game's network manager, a missing instance or a
                // blank save name all fall back to the shared "default" key.
                try
                {
                    var manager = GameNetworkManager.Instance;
                    if (manager != null && !string.IsNullOrWhiteSpace(manager.currentSaveFileName))
                        return manager.currentSaveFileName.Trim();
                }
                catch { }
                return "default";
            }
        }

        internal static int CurrentSaveCount
        {
            get
            {
                EnsureLoaded();
                return BySave.TryGetValue(CurrentSaveKey, out var set) ? set.Count : 0;
            }
        }

        /// <summary>
        /// Stable token for map-geometry caches that depend on which hidden edges are revealed.
        /// </summary>
        internal static string SignaturePart
        {
            get
            {
                EnsureLoaded();
                var key = CurrentSaveKey;
                // Sorting makes the token independent of set order. For example, save "S" holding
                // {b, A} always gives "S:A,b", and a save with no names gives "S:0".
                if (!BySave.TryGetValue(key, out var set) || set.Count == 0)
                    return key + ":0";
                var names = new List<string>(set);
                names.Sort(StringComparer.OrdinalIgnoreCase);
                return key + ":" + string.Join(",", names);
            }
        }

        internal static bool IsDiscovered(string shortName)
        {
            if (string.IsNullOrWhiteSpace(shortName)) return false;
            EnsureLoaded();
            // The name is trimmed before the lookup to match how names are stored, so " Vow " is
            // found as "Vow".
            return BySave.TryGetValue(CurrentSaveKey, out var set) && set.Contains(shortName.Trim());
        }

        /// <summary>Mark a charted moon for the current save. Returns true if newly recorded.</summary>
        internal static bool MarkDiscovered(string shortName)
        {
            if (string.IsNullOrWhiteSpace(shortName)) return false;
            EnsureLoaded();
            var save = CurrentSaveKey;
            if (!BySave.TryGetValue(save, out var set))
            {
                set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                BySave[save] = set;
            }

            var trimmed = shortName.Trim();
            // Add returns false for a name already present, ignoring case, so a repeat neither
            // rewrites the file nor marks the layout changed.
            if (!set.Add(trimmed)) return false;
            Save();
            StarMapUi.MarkLayoutChanged();
            Plugin.Log.LogInfo($"StarMap: charted moon '{trimmed}' for save '{save}'");
            return true;
        }

        internal static bool MarkDiscovered(SelectableLevel level)
        {
            if (level == null) return false;
            // The short name comes from ResolveShortNamePublic, given the level and what
            // StarMapLllBridge.ReadLll returns for it. A blank result is rejected by the string
            // overload.
            var lll = StarMapLllBridge.ReadLll(level);
            return MarkDiscovered(StarMapCatalog.ResolveShortNamePublic(level, lll));
        }

        /// <summary>Chart every installed moon (starmap discover all), saves once.</summary>
        internal static int DiscoverAll(IEnumerable<string> shortNames)
        {
            EnsureLoaded();
            var save = CurrentSaveKey;
            if (!BySave.TryGetValue(save, out var set))
            {
                set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                BySave[save] = set;
            }
            // Counts only names that are new to the set. The file is written at most once, and not
            // at all when every name was already known or the input is null.
            int added = 0;
            if (shortNames != null)
            {
                foreach (var name in shortNames)
                {
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (set.Add(name.Trim())) added++;
                }
            }
            if (added > 0)
            {
                Save();
                StarMapUi.MarkLayoutChanged();
            }
            return added;
        }

        internal static void ResetCurrentSave()
        {
            EnsureLoaded();
            // Removing the whole entry drops this save from the next written file. Nothing is
            // written if the save had no entry.
            if (BySave.Remove(CurrentSaveKey))
            {
                Save();
                StarMapUi.MarkLayoutChanged();
            }
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            BySave.Clear();
            try
            {
                // A missing file simply leaves BySave empty. Top-level content that isn't a JSON
                // object is ignored, entries whose value isn't an array are skipped, and
                // non-string or blank items are dropped.
                if (!File.Exists(FilePath)) return;
                var obj = StarMapCustom.ParseJson(File.ReadAllText(FilePath));
                if (!(obj is Dictionary<string, object> map)) return;
                foreach (var kv in map)
                {
                    if (!(kv.Value is List<object> arr)) continue;
                    var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var item in arr)
                        if (item is string s && !string.IsNullOrWhiteSpace(s))
                            set.Add(s.Trim());
                    BySave[kv.Key] = set;
                }
            }
            catch (Exception ex)
            {
                // On a read error, BySave keeps whatever was parsed before the error. Because
                // _loaded is already true, the next Save writes exactly that content back to the
                // file.
                Plugin.Log.LogWarning($"StarMapDiscovery: couldn't read discovered moons file: {ex.Message}");
            }
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(StarMapCustom.ConfigDir);
                // Writes the JSON by hand: one line per save, the names sorted case-insensitively,
                // and a comma after every entry except the last.
                var sb = new StringBuilder();
                sb.AppendLine("{");
                int written = 0;
                foreach (var kv in BySave)
                {
                    var names = new List<string>(kv.Value);
                    names.Sort(StringComparer.OrdinalIgnoreCase);
                    sb.Append("  \"").Append(Escape(kv.Key)).Append("\": [");
                    for (int i = 0; i < names.Count; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        sb.Append('"').Append(Escape(names[i])).Append('"');
                    }
                    sb.Append(']');
                    // Counts the entries written so far. For example, with 3 saves, commas
                    // follow the first and second entries only.
                    if (++written < BySave.Count) sb.Append(',');
                    sb.AppendLine();
                }
                sb.AppendLine("}");
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"StarMapDiscovery: couldn't save discovered moons: {ex.Message}");
            }
        }

        /// <summary>
        /// Escapes only backslashes and double quotes, and writes null as an empty string.
        /// </summary>
        private static string Escape(string s) =>
            (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
