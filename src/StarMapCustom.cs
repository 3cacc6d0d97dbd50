/*
 * Builds the Star Map's customization layer by merging layout data from three sources into one set
 * of case-insensitive lookup tables: specs registered in code through the GetOrCreateApi* and
 * AddApiConnection calls, every '*.starmap.json' under the plugins folder, and finally the user's
 * 'starmap_custom.json'. Reload clears the merged tables and copies in clones of the registered
 * specs. Each file then overwrites only the fields it names, so later files win field by field and
 * the registered originals stay untouched for the next reload. Files are read by a small tolerant
 * JSON reader that accepts // line comments, trailing commas and missing separators. Rendering
 * code reads the result through TryGetMoon, TryGetGroup, TryGetBody, Connections and Bodies. The
 * class can also export the installed moons, or write a commented example file, as starting
 * points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZenlaVex
{
    // User-editable Star Map layout: sectors (groups), routes between moons, and optional per-moon overrides.
    // Moon packs can ship extra '*.starmap.json' files with their own 'groups' and 'moons' entries;
    // they are loaded too, and take part in grouping/routing automatically.
    // Loads from 'BepInEx/config/ZenlaVex/starmap_custom.json', or type 'starmap export' in the terminal to
    // dump your installed catalog to 'starmap_export.json' as a starting point (then rename and use!).
    // Reload any time with 'starmap reload'.
    internal static class StarMapCustom
    {
        /// <summary>
        /// Root folder for every file this class writes; the example and export paths sit in it,
        /// and it is the fallback base for relative icon paths.
        /// </summary>
        internal static string ConfigDir =>
            Path.Combine(BepInEx.Paths.ConfigPath, "ZenlaVex");
        /// <summary>
        /// Merged last on each Reload, so its fields override anything from plugin-folder files or
        /// code registration.
        /// </summary>
        internal static string CustomJsonPath =>
            Path.Combine(ConfigDir, "starmap_custom.json");
        /// <summary>
        /// Rewritten at init unless an existing copy already contains the hiddenUntilRouted key.
        /// </summary>
        internal static string ExampleJsonPath =>
            Path.Combine(ConfigDir, "starmap_example.json");

        // 'starmap export': writes all known moons as a ready-to-edit JSON catalog.
        internal static string ExportJsonPath =>
            Path.Combine(ConfigDir, "starmap_export.json");

        // minimal JSON parse
        internal static object ParseJson(string raw) => MiniJson.Parse(raw);

        // Build a JSON string from the live moon catalog (real names + groups).
        internal static string ExportCurrentCatalog(List<StarMapMoon> moons)
        {
            // Created first because File.WriteAllText below does not create missing folders. The
            // output is built by hand in the same commented JSON dialect MiniJson reads, so the
            // file can be edited and fed straight back in.
            Directory.CreateDirectory(ConfigDir);
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  // Auto-exported from ZenlaVex ('starmap export').");
            sb.AppendLine("  // Rename or copy snippets into 'starmap_custom.json' and run 'starmap reload' in the terminal!");
            sb.AppendLine("  \"moons\": {");
            // A null list still produces a readable file with an empty moons object.
            if (moons != null)
            {
                for (int i = 0; i < moons.Count; i++)
                {
                    var m = moons[i];
                    // Null entries are skipped and write nothing.
                    if (m == null) continue;
                    // Only the entry at the final list index gets no trailing comma.
                    bool last = i >= moons.Count - 1;
                    string comma = last ? "" : ",";
                    // Keys use the short name, which TryGetMoon tries before the full name, so
                    // exported entries match the same moons when the file is loaded again.
                    sb.Append("    \"").Append(EscapeJson(m.ShortName)).Append("\": { ");
                    // A missing cluster label is written as an empty string; TryString treats
                    // empty as absent, so such an entry sets no group when reloaded.
                    sb.Append("\"group\": \"").Append(EscapeJson(m.ClusterLabel ?? "")).Append("\"");
                    if (!string.IsNullOrEmpty(m.OrbitBody))
                        sb.Append(", \"orbit\": \"").Append(EscapeJson(m.OrbitBody)).Append("\"");
                    if (!string.IsNullOrEmpty(m.SameBodyAs))
                        sb.Append(", \"sameBodyAs\": \"").Append(EscapeJson(m.SameBodyAs)).Append("\"");
                    // Invariant culture keeps the decimal separator a dot on any system locale,
                    // and '0.##' keeps at most two decimals, e.g. 1.256 becomes 1.26 and 1.0
                    // becomes 1. On reload, moon size is clamped to 0.35..3.
                    sb.Append(", \"size\": ").Append(m.SizeScale.ToString("0.##", CultureInfo.InvariantCulture));
                    sb.Append(" }").Append(comma);
                    // The mod note is written after the comma as a // comment, which SkipWs
                    // discards when the file is parsed; vanilla moons get no note.
                    if (!string.IsNullOrEmpty(m.ModDisplayName) && !m.IsVanilla)
                        sb.Append(" // mod: ").Append(m.ModDisplayName);
                    sb.AppendLine();
                }
            }
            sb.AppendLine("  }");
            sb.AppendLine("}");
            // Overwrites any previous export without asking.
            File.WriteAllText(ExportJsonPath, sb.ToString());
            return ExportJsonPath;
        }

        /// <summary>
        /// Escapes only backslash and double quote, the two characters ReadString needs to
        /// round-trip a name, since it copies any other raw character as is; null becomes an empty
        /// string.
        /// </summary>
        static string EscapeJson(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

        // ---- API-registered content (survives 'starmap reload') ----
        static readonly Dictionary<string, CustomMoonSpec> ApiMoons = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The Api tables are filled by code registration and never cleared by Reload; each Reload
        /// copies clones of them into the merged tables. Keys are trimmed names compared
        /// case-insensitively.
        /// </summary>
        static readonly Dictionary<string, CustomGroupSpec> ApiGroups = new(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, CustomBodySpec> ApiBodies = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Connections registered in code; Reload adds these same instances, not copies, to
        /// MergedConnections.
        /// </summary>
        static readonly List<CustomConnectionSpec> ApiConnections = new();

        // ---- merged at reload time ----
        static readonly Dictionary<string, CustomMoonSpec> MergedMoons = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The Merged tables are what rendering reads. Reload rebuilds them from scratch, and
        /// between reloads they can also gain entries from the GetOrCreateApi* calls.
        /// </summary>
        static readonly Dictionary<string, CustomGroupSpec> MergedGroups = new(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, CustomBodySpec> MergedBodies = new(StringComparer.OrdinalIgnoreCase);
        static readonly List<CustomConnectionSpec> MergedConnections = new();

        /// <summary>
        /// Read-only views over the live merged collections, so their contents change whenever
        /// Reload runs.
        /// </summary>
        internal static IReadOnlyList<CustomConnectionSpec> Connections => MergedConnections;
        internal static IReadOnlyDictionary<string, CustomBodySpec> Bodies => MergedBodies;
        /// <summary>
        /// Counts files that parsed into a JSON object during the last Reload; files that fail or
        /// whose root is not an object are not counted.
        /// </summary>
        internal static int LoadedFileCount { get; private set; }

        internal static CustomMoonSpec GetOrCreateApiMoon(string name)
        {
            // Trimmed so that ' Vow ' and 'Vow' share one entry, and the dictionaries also ignore
            // case; name must not be null.
            string key = name.Trim();
            if (!ApiMoons.TryGetValue(key, out var spec))
            {
                spec = new CustomMoonSpec();
                ApiMoons[key] = spec;
            }

            // Also published to the merged table so it is visible before the next Reload, but only
            // when no entry exists yet, so a file's override is not replaced. After a Reload the
            // merged entry is a clone, so later edits to the returned spec are merged again by
            // MergeApiChanges before the next catalogue build.
            if (!MergedMoons.ContainsKey(key))
                MergedMoons[key] = spec;
            else if (MergedMoons[key] != spec) _apiChanged = true;

            return spec;
        }

        internal static CustomGroupSpec GetOrCreateApiGroup(string name)
        {
            string key = name.Trim();
            if (!ApiGroups.TryGetValue(key, out var spec))
            {
                // Group specs carry their own name, unlike moon specs, which are known only by
                // their dictionary key.
                spec = new CustomGroupSpec { Name = key };
                ApiGroups[key] = spec;
            }

            // Same publishing rule as for moons: added to the merged table only if the name is not
            // merged yet.
            if (!MergedGroups.ContainsKey(key))
                MergedGroups[key] = spec;
            else if (MergedGroups[key] != spec) _apiChanged = true;

            return spec;
        }

        internal static CustomBodySpec GetOrCreateApiBody(string name)
        {
            string key = name.Trim();
            if (!ApiBodies.TryGetValue(key, out var spec))
            {
                spec = new CustomBodySpec { Name = key };
                ApiBodies[key] = spec;
            }

            // Same publishing rule as for moons and groups.
            if (!MergedBodies.ContainsKey(key))
                MergedBodies[key] = spec;
            else if (MergedBodies[key] != spec) _apiChanged = true;

            return spec;
        }

        /// <summary>
        /// Set when a registered spec is handed out while the merged table holds another entry
        /// for it (a Reload's clone or a file's entry), so the merge runs again.
        /// </summary>
        static bool _apiChanged;

        // Merges again after such a change, so the edit reaches the map and files still win
        // field by field.
        internal static void MergeApiChanges()
        {
            if (!_apiChanged) return;
            _apiChanged = false;
            Reload();
        }

        internal static void AddApiConnection(CustomConnectionSpec conn)
        {
            // Stored in both lists: the API list keeps it across Reload, and the merged list makes
            // it visible immediately.
            ApiConnections.Add(conn);
            MergedConnections.Add(conn);
        }

        internal static bool TryGetMoon(string shortName, string fullName, out CustomMoonSpec spec)
        {
            // The short name is tried first, so an entry keyed by short name wins over one keyed
            // by the full name; an empty name skips its lookup.
            if (!string.IsNullOrEmpty(shortName) && MergedMoons.TryGetValue(shortName, out spec))
                return true;
            if (!string.IsNullOrEmpty(fullName) && MergedMoons.TryGetValue(fullName, out spec))
                return true;
            // The null-forgiving assignment only satisfies the out contract; callers must check
            // the return value.
            spec = null!;
            return false;
        }

        internal static bool TryGetGroup(string groupName, out CustomGroupSpec spec)
        {
            if (!string.IsNullOrEmpty(groupName) && MergedGroups.TryGetValue(groupName, out spec))
                return true;
            spec = null!;
            return false;
        }

        internal static bool TryGetBody(string bodyName, out CustomBodySpec spec)
        {
            if (!string.IsNullOrEmpty(bodyName) && MergedBodies.TryGetValue(bodyName, out spec))
                return true;
            spec = null!;
            return false;
        }

        // Called once at mod init: write an example file if nothing's there yet.
        internal static void EnsureExampleAndReload()
        {
            // The example is written before the merge, but Reload never reads it; only a copy
            // renamed to starmap_custom.json takes effect.
            WriteExampleIfMissing();
            Reload();
        }

        internal static void Reload()
        {
            // Everything merged is rebuilt from nothing, so entries removed from a file disappear
            // on reload.
            MergedMoons.Clear();
            MergedGroups.Clear();
            MergedBodies.Clear();
            MergedConnections.Clear();
            LoadedFileCount = 0;

            // API first
            foreach (var kv in ApiGroups)
                MergedGroups[kv.Key] = CloneGroup(kv.Value);
            // Registered specs are cloned because the file merge below writes fields into whatever
            // merged spec already exists. Clones keep the registered originals unchanged, so each
            // Reload starts from the same base.
            foreach (var kv in ApiMoons)
                MergedMoons[kv.Key] = CloneMoon(kv.Value);
            foreach (var kv in ApiBodies)
                MergedBodies[kv.Key] = CloneBody(kv.Value);
            // Connection specs are added by reference; the file merge only appends new connections
            // and never edits these.
            MergedConnections.AddRange(ApiConnections);

            // plugin folder drops ('<mod>.starmap.json' anywhere in BepInEx/plugins) — alphabetical, the user's
            // starmap_custom.json (if present) is merged last and wins.
            try
            {
                // A missing plugins folder is skipped. An exception from the scan is logged and
                // the rest of Reload continues, while errors inside a single file are handled by
                // TryMergeJsonFile itself.
                if (Directory.Exists(BepInEx.Paths.PluginPath))
                {
                    var files = Directory.GetFiles(BepInEx.Paths.PluginPath, "*.starmap.json",
                        SearchOption.AllDirectories);
                    // Sorting full paths, ignoring case, fixes the merge order: when two mod files
                    // set the same field, the one whose path sorts later wins, e.g.
                    // 'a/x.starmap.json' merges before 'b/y.starmap.json'.
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    foreach (var f in files) TryMergeJsonFile(f);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"StarMapCustom plugin scan skipped: {ex.Message}");
            }

            // Merged after every plugin file so user settings take precedence.
            if (File.Exists(CustomJsonPath))
                TryMergeJsonFile(CustomJsonPath);

            // Called only after all merging, so both work from the final merged state.
            StarMapArt.ClearPlanetCache();
            StarMapUi.MarkLayoutChanged();

            // Nothing is logged when no file loaded, e.g. when only code-registered content
            // exists.
            if (LoadedFileCount > 0)
            {
                Plugin.Log.LogInfo($"StarMapCustom: loaded {LoadedFileCount} layout file(s) ({MergedMoons.Count} moon overrides, {MergedBodies.Count} bodies, {MergedGroups.Count} groups, {MergedConnections.Count} connections)");
            }
        }

        static void WriteExampleIfMissing()
        {
            try
            {
                // An existing example is kept only if it already mentions the hiddenUntilRouted
                // key; any other content, including user edits, is overwritten.
                if (File.Exists(ExampleJsonPath))
                {
                    // keep if it already looks up to date (contains our newest marker)
                    string existing = File.ReadAllText(ExampleJsonPath);
                    if (existing.Contains("\"hiddenUntilRouted\""))
                        return;
                }

                // All I/O failures fall to the empty catch below, since the example file plays no
                // part in building the map.
                Directory.CreateDirectory(ConfigDir);
                File.WriteAllText(ExampleJsonPath,
@"{
  // Rename or copy this file to 'starmap_custom.json' in this folder to customize the Star Map!
  // Moon mods can also ship '<modname>.starmap.json' anywhere inside BepInEx/plugins/.
  // Tip: type 'starmap export' to dump all your installed moons, edit, and type 'starmap reload' live!

  // Custom sectors/groups (used automatically in Grouping = Auto or Custom). Each group is a solar system on the map.
  // A group can also be one of the map's own sectors, by its title (""TIER 1"", ""GAS GIANT: BIG GRIN"", ""FREE"", ...).
  //   order        : sort order of the group
  //   color        : the group's colour (labels, orbits)
  //   system       : groups with the same system name share one star
  //   systemLabel  : optional display title for the shared system in the top sector bar
  //   starColor    : the star's colour (generated stars; the lore White Dwarf keeps its own)
  //   starSize     : multiplier on the star's usual size (0.3 to 3)
  //   starLabel    : a name shown above the star once zoomed in
  //   starStyle    : ""star"", ""whitedwarf"", ""blackhole"", ""pulsar""
  //   speed        : how fast everything in the system turns (1 = normal, 0 = still, negative = retrograde)
  //   belts        : asteroid belts (0 to 4; leave out for automatic)
  //   extraPlanets : decorative planets (0 to 8; leave out for the ExtraPlanets setting)
  ""groups"": {
    ""STARTER SECTOR"": { ""order"": 0, ""color"": ""#72F09E"", ""starColor"": ""#FFE9A8"", ""starLabel"": ""Thistle"" },
    ""FRONTIER SECTOR"": { ""order"": 1, ""color"": ""#59D9F2"", ""belts"": 2, ""extraPlanets"": 1 },
    ""ICE RIM"": { ""order"": 2, ""color"": ""#9EE8FF"", ""system"": ""FRONTIER"", ""systemLabel"": ""OUTER FRONTIER"", ""speed"": 0.5 }
  },

  // Custom dashed connections between moons (each entry can be a pair [A, B] or a chain [A, B, C...])
  // Or an object: { ""from"": ""Gordion"", ""to"": ""Titan"", ""color"": ""#88EEFF"" }
  ""connections"": [
    [""Gordion"", ""Vow""],
    [""Assurance"", ""Experimentation"", ""Vow""],
    [""Rend"", ""Dine"", ""Titan""]
  ],

  // Decorative celestial bodies (non-routable gas giants, stars, host planets that moons can orbit).
  // Every planet/body gets its own dedicated orbital ring around its star by default!
  // A body that no moon orbits, with a group, is a FAKE MOON in that group's system.
  //   lane          : explicit orbital lane around star/host (1 = innermost, 2 = next, etc.)
  //   phase         : starting orbital angle in degrees (0..360)
  //   orbitDistance : multiplier on orbital radius from host (0.25..4.0, default 1.0)
  //   hideOrbit     : true to hide this body's orbit ring
  //   speed         : how fast it goes round (1 = normal, 0 = still, negative = retrograde)
  //   label         : display title above the planet (e.g. ""GAS GIANT: BIG GRIN"")
  //   subtitle      : optional lore note shown in the close-up telemetry card when inspecting this planet
  //   group         : sector/group name this body belongs to
  //   x, y          : optional fixed position (-1..+1); omit to use animated solar-system lanes
  //   size          : scale multiplier relative to base moon size (default 2.2)
  //   style         : ""gas"", ""whitedwarf"", ""star"", ""blackhole"", ""pulsar"", ""banded"", ""cratered"", ""continents"", ""ice"", ""volcanic"", ""ocean"", ""desert"", ""toxic"", ""station"", ""company""
  //   color, colorDark, accent, ring, ringColor, ringTilt, orbitColor, iconFile, hidden
  ""bodies"": {
    ""Big Grin"": {
      ""label"": ""GAS GIANT: BIG GRIN"",
      ""subtitle"": ""Colossal amber gas giant of the inner Thistle Nebula."",
      ""group"": ""BIG GRIN"",
      ""lane"": 2,
      ""phase"": 45,
      ""size"": 2.4,
      ""style"": ""gas"",
      ""color"": ""#E38C3B"",
      ""colorDark"": ""#7A3A12"",
      ""accent"": ""#FFD68A"",
      ""ring"": true,
      ""ringColor"": ""#F2B86B"",
      ""ringTilt"": 0.28,
      ""orbitColor"": ""#EBA252""
    },
    ""Pebble"": { ""group"": ""BIG GRIN"", ""orbit"": ""Big Grin"", ""size"": 0.5, ""style"": ""cratered"", ""color"": ""#B08060"", ""speed"": 1.5 },
    ""Kepler Rock"": { ""group"": ""STARTER SECTOR"", ""label"": ""KEPLER ROCK"", ""size"": 0.7, ""style"": ""ice"", ""ring"": true }
  },

  // Per-moon overrides (all fields optional!):
  //   group             : custom sector name
  //   orbit             : name of a celestial body (or another moon) to orbit
  //   lane              : orbital lane around host (moons on the same host & lane share a ring!)
  //   phase             : starting orbital angle in degrees (0..360)
  //   orbitDistance     : multiplier on orbital distance from host (0.25..4.0)
  //   hideOrbit         : true to hide this moon's orbit line
  //   orbitColor        : custom hex color for this moon's orbit line
  //   sameBodyAs        : draw this moon as a selectable landing site on another moon's sphere (e.g. ""Cosmocos"")
  //   hiddenUntilRouted : true to keep invisible on the Star Map until routed to (remembered per save!)
  //   subtitle          : optional lore tagline in close-up telemetry card
  //   x, y              : fixed position inside map viewport (-1..+1)
  //   size              : planet size multiplier (0.35..3.0, default 1.0)
  //   speed             : orbit speed multiplier (0 = still, negative = retrograde)
  //   selling           : true if this moon buys scrap like The Company / Galetry
  //   style             : ""banded"", ""cratered"", ""continents"", ""ice"", ""volcanic"", ""ocean"", ""desert"", ""toxic"", ""station"", ""gas"", ""company"", ""whitedwarf"", ""star"", ""blackhole"", ""pulsar""
  //   color, colorDark, accent, ring, ringColor, ringTilt, iconFile
  ""moons"": {
    ""Gordion"": { ""style"": ""company"", ""size"": 1.1 },
    ""Experimentation"": { ""group"": ""BIG GRIN"", ""orbit"": ""Big Grin"", ""lane"": 1, ""phase"": 120, ""size"": 1.0, ""color"": ""#B89A55"", ""style"": ""desert"" },
    ""Assurance"": { ""group"": ""BIG GRIN"", ""orbit"": ""Big Grin"", ""lane"": 1, ""phase"": 280, ""size"": 0.95, ""color"": ""#C95A3A"", ""style"": ""cratered"" },
    ""Offense"": { ""group"": ""BIG GRIN"", ""orbit"": ""Big Grin"", ""lane"": 2, ""orbitDistance"": 1.15, ""size"": 0.78, ""speed"": -1.4 },
    ""Embrion"": { ""hiddenUntilRouted"": true, ""hideOrbit"": true },
    ""Artifice"": { ""hiddenUntilRouted"": true, ""style"": ""station"" },
    ""Titan"": { ""group"": ""ICE RIM"", ""size"": 1.25, ""ring"": true, ""ringColor"": ""#9EE8FF"", ""ringTilt"": -0.26 }
  }
}
");
            }
            catch { /* non-critical */ }
        }

        static void TryMergeJsonFile(string path)
        {
            try
            {
                var text = File.ReadAllText(path);
                // The root must be a JSON object. Anything else, including an empty file for which
                // ReadValue returns null, is reported below and not counted toward LoadedFileCount.
                var dict = MiniJson.Parse(text) as Dictionary<string, object>;
                if (dict == null) throw new FormatException("no JSON object at its root");
                // Relative icon paths resolve against the folder of the file that names them, so a
                // mod can ship icons next to its own starmap file.
                string baseDir = Path.GetDirectoryName(path) ?? ConfigDir;

                // Keys inside every object are case-insensitive because ReadObject builds its
                // dictionaries that way, so 'Groups' or 'ORDER' also match.
                if (dict.TryGetValue("groups", out var gObj) && gObj is Dictionary<string, object> gDict)
                {
                    foreach (var kv in gDict)
                    {
                        // Entries whose value is not an object are skipped.
                        if (kv.Value is not Dictionary<string, object> gd) continue;
                        string name = kv.Key.Trim();
                        // An existing group, from code or an earlier file, is updated in place;
                        // only fields present in this entry change.
                        if (!MergedGroups.TryGetValue(name, out var spec))
                        {
                            // A new group's default order is its creation index in the merge, e.g.
                            // the third group created gets Order 2 unless 'order' is given.
                            spec = new CustomGroupSpec { Name = name, Order = MergedGroups.Count };
                            MergedGroups[name] = spec;
                        }

                        // Fractional orders are rounded to the nearest integer.
                        if (TryFloat(gd, "order", out var order)) spec.Order = Mathf.RoundToInt(order);
                        if (TryColor(gd, "color", out var col)) { spec.HasColor = true; spec.Color = col; }
                        if (TryString(gd, "system", out var sys)) spec.System = sys;
                        if (TryString(gd, "systemLabel", out var sysLbl)) spec.SystemLabel = sysLbl;
                        if (TryColor(gd, "starColor", out var starCol)) { spec.HasStarColor = true; spec.StarColor = starCol; }
                        // Star size is kept within 0.3..3, e.g. 5 becomes 3.
                        if (TryFloat(gd, "starSize", out var starSz)) spec.StarSize = Mathf.Clamp(starSz, 0.3f, 3f);
                        if (TryString(gd, "starLabel", out var starLbl)) spec.StarLabel = starLbl;
                        // Styles are lowercased, so 'BlackHole' and 'blackhole' end up as the same
                        // string.
                        if (TryString(gd, "starStyle", out var starStyle)) spec.StarStyle = starStyle.ToLowerInvariant();
                        // Speed is limited to -10..10, and negative values are kept.
                        if (TryFloat(gd, "speed", out var grpSpeed)) spec.Speed = Mathf.Clamp(grpSpeed, -10f, 10f);
                        // Belts round to an integer and clamp to -1..4, and extra planets to
                        // -1..8; e.g. 2.6 belts becomes 3 and 9 extra planets becomes 8.
                        if (TryFloat(gd, "belts", out var belts)) spec.Belts = Mathf.Clamp(Mathf.RoundToInt(belts), -1, 4);
                        if (TryFloat(gd, "extraPlanets", out var extra)) spec.ExtraPlanets = Mathf.Clamp(Mathf.RoundToInt(extra), -1, 8);
                    }
                }

                if (dict.TryGetValue("bodies", out var bObj) && bObj is Dictionary<string, object> bDict)
                {
                    foreach (var kv in bDict)
                    {
                        if (kv.Value is not Dictionary<string, object> bd) continue;
                        string name = kv.Key.Trim();
                        // Bodies merge the same way as groups: an existing spec is updated field
                        // by field.
                        if (!MergedBodies.TryGetValue(name, out var spec))
                        {
                            spec = new CustomBodySpec { Name = name };
                            MergedBodies[name] = spec;
                        }

                        if (TryString(bd, "label", out var bLbl)) spec.Label = bLbl;
                        if (TryString(bd, "subtitle", out var bSub)) spec.Subtitle = bSub;
                        if (TryString(bd, "group", out var bGroup)) spec.Group = bGroup;
                        // A fixed position is applied only when both x and y are present and
                        // numeric, and each axis is clamped to -1..1.
                        if (TryFloat(bd, "x", out var bX) && TryFloat(bd, "y", out var bY))
                        {
                            spec.HasPosition = true;
                            spec.X = Mathf.Clamp(bX, -1f, 1f);
                            spec.Y = Mathf.Clamp(bY, -1f, 1f);
                        }
                        if (TryFloat(bd, "size", out var bSize))
                        {
                            spec.HasSize = true;
                            // Body size allows 0.4..4.5, a wider range than moons get below.
                            spec.Size = Mathf.Clamp(bSize, 0.4f, 4.5f);
                        }
                        if (TryColor(bd, "color", out var bCol)) { spec.HasColor = true; spec.Color = bCol; }
                        if (TryColor(bd, "colorDark", out var bColDark)) { spec.HasColorDark = true; spec.ColorDark = bColDark; }
                        if (TryColor(bd, "accent", out var bAccent)) { spec.HasAccent = true; spec.Accent = bAccent; }
                        if (TryString(bd, "style", out var bStyle)) spec.Style = bStyle.ToLowerInvariant();
                        // Each Has* flag records that a file supplied the value, so a false ring
                        // or a zero tilt can be told apart from an unset field.
                        if (TryBool(bd, "ring", out var bRing)) { spec.HasRing = true; spec.Ring = bRing; }
                        if (TryColor(bd, "ringColor", out var bRingCol)) { spec.HasRingColor = true; spec.RingColor = bRingCol; }
                        if (TryFloat(bd, "ringTilt", out var bRingTilt)) { spec.HasRingTilt = true; spec.RingTilt = bRingTilt; }
                        if (TryColor(bd, "orbitColor", out var bOrbitCol)) { spec.HasOrbitColor = true; spec.OrbitColor = bOrbitCol; }
                        if (TryBool(bd, "hidden", out var bHidden)) spec.Hidden = bHidden;
                        if (TryFloat(bd, "speed", out var bSpeed)) { spec.HasSpeed = true; spec.Speed = Mathf.Clamp(bSpeed, -10f, 10f); }
                        if (TryString(bd, "orbit", out var bOrbit)) spec.Orbit = bOrbit;
                        // Lane rounds to the nearest integer within 0..64, e.g. 2.6 becomes lane
                        // 3; phase is stored without clamping.
                        if (TryFloat(bd, "lane", out var bLane)) { spec.HasLane = true; spec.Lane = Mathf.Clamp(Mathf.RoundToInt(bLane), 0, 64); }
                        if (TryFloat(bd, "phase", out var bPhase)) { spec.HasPhase = true; spec.Phase = bPhase; }
                        // Orbit distance is limited to 0.25..4.
                        if (TryFloat(bd, "orbitDistance", out var bOrbitDist)) { spec.HasOrbitDistance = true; spec.OrbitDistance = Mathf.Clamp(bOrbitDist, 0.25f, 4f); }
                        if (TryBool(bd, "hideOrbit", out var bHideOrbit)) { spec.HasHideOrbit = true; spec.HideOrbit = bHideOrbit; }
                        // The icon is recorded only if the resolved file exists; otherwise any
                        // IconPath set by an earlier source stays.
                        if (TryString(bd, "iconFile", out var bIcon) && !string.IsNullOrWhiteSpace(bIcon))
                        {
                            string full = Path.IsPathRooted(bIcon) ? bIcon : Path.Combine(baseDir, bIcon);
                            if (File.Exists(full)) spec.IconPath = full;
                        }
                    }
                }

                if (dict.TryGetValue("moons", out var mObj) && mObj is Dictionary<string, object> mDict)
                {
                    foreach (var kv in mDict)
                    {
                        if (kv.Value is not Dictionary<string, object> md) continue;
                        string name = kv.Key.Trim();
                        // Moon specs are keyed by the trimmed entry name, which TryGetMoon
                        // compares against the short name and then the full name.
                        if (!MergedMoons.TryGetValue(name, out var spec))
                        {
                            spec = new CustomMoonSpec();
                            MergedMoons[name] = spec;
                        }

                        // Each field is applied only when present and valid, so a later file can
                        // change one field without restating the rest; e.g. a plugin file sets
                        // size 1.2 and the user file sets only color, and both survive.
                        if (TryString(md, "group", out var g)) spec.Group = g;
                        // Stored as given; the named body or moon is not checked here.
                        if (TryString(md, "orbit", out var orbit)) spec.OrbitBody = orbit;
                        if (TryString(md, "sameBodyAs", out var sameBodyAs)) spec.SameBodyAs = sameBodyAs;
                        if (TryString(md, "subtitle", out var sub)) spec.Subtitle = sub;
                        if (TryFloat(md, "x", out var x) && TryFloat(md, "y", out var y))
                        {
                            spec.HasPosition = true;
                            spec.X = Mathf.Clamp(x, -1f, 1f);
                            spec.Y = Mathf.Clamp(y, -1f, 1f);
                        }
                        if (TryFloat(md, "size", out var sz))
                        {
                            spec.HasSize = true;
                            // Moon size is clamped to 0.35..3, e.g. 0.2 becomes 0.35.
                            spec.Size = Mathf.Clamp(sz, 0.35f, 3f);
                        }
                        // HasSelling lets a file mark a moon as explicitly not selling, which
                        // differs from leaving it unset.
                        if (TryBool(md, "selling", out var sell))
                        {
                            spec.HasSelling = true;
                            spec.IsSelling = sell;
                        }
                        if (TryFloat(md, "speed", out var speed))
                        {
                            spec.HasSpeed = true;
                            spec.Speed = Mathf.Clamp(speed, -10f, 10f);
                        }
                        if (TryFloat(md, "lane", out var lane)) { spec.HasLane = true; spec.Lane = Mathf.Clamp(Mathf.RoundToInt(lane), 0, 64); }
                        if (TryFloat(md, "phase", out var phase)) { spec.HasPhase = true; spec.Phase = phase; }
                        if (TryFloat(md, "orbitDistance", out var oDist)) { spec.HasOrbitDistance = true; spec.OrbitDistance = Mathf.Clamp(oDist, 0.25f, 4f); }
                        if (TryBool(md, "hideOrbit", out var hOrbit)) { spec.HasHideOrbit = true; spec.HideOrbit = hOrbit; }
                        if (TryColor(md, "orbitColor", out var oCol)) { spec.HasOrbitColor = true; spec.OrbitColor = oCol; }
                        if (TryBool(md, "hiddenUntilRouted", out var hiddenUntilRouted)) { spec.HasHiddenUntilRouted = true; spec.HiddenUntilRouted = hiddenUntilRouted; }
                        if (TryColor(md, "color", out var col)) { spec.HasColor = true; spec.Color = col; }
                        if (TryColor(md, "colorDark", out var colDark)) { spec.HasColorDark = true; spec.ColorDark = colDark; }
                        if (TryColor(md, "accent", out var accent)) { spec.HasAccent = true; spec.Accent = accent; }
                        if (TryString(md, "style", out var style)) spec.Style = style.ToLowerInvariant();
                        if (TryBool(md, "ring", out var ring)) { spec.HasRing = true; spec.Ring = ring; }
                        if (TryColor(md, "ringColor", out var ringCol)) { spec.HasRingColor = true; spec.RingColor = ringCol; }
                        if (TryFloat(md, "ringTilt", out var tilt)) { spec.HasRingTilt = true; spec.RingTilt = tilt; }
                        if (TryString(md, "iconFile", out var icon) && !string.IsNullOrWhiteSpace(icon))
                        {
                            string full = Path.IsPathRooted(icon) ? icon : Path.Combine(baseDir, icon);
                            if (File.Exists(full)) spec.IconPath = full;
                        }
                    }
                }

                // Each entry is either an array chain or an object with from, to and an optional
                // color; other entries are ignored.
                if (dict.TryGetValue("connections", out var cObj) && cObj is List<object> cList)
                {
                    foreach (var item in cList)
                    {
                        if (item is List<object> pair && pair.Count >= 2)
                        {
                            // A chain is split into consecutive links: [A, B, C] yields A-B and
                            // B-C. A non-string or blank element drops only the links that touch
                            // it, e.g. [A, 5, C] adds nothing.
                            for (int i = 0; i < pair.Count - 1; i++)
                            {
                                if (pair[i] is string from && pair[i + 1] is string to &&
                                    !string.IsNullOrWhiteSpace(from) && !string.IsNullOrWhiteSpace(to))
                                {
                                    MergedConnections.Add(new CustomConnectionSpec
                                    {
                                        FromMoon = from.Trim(),
                                        ToMoon = to.Trim()
                                    });
                                }
                            }
                            continue;
                        }

                        // Arrays with fewer than two elements fail both this check and the one
                        // above, so they are ignored. The object form needs non-blank from and to
                        // values, which TryString has already trimmed.
                        if (item is Dictionary<string, object> cd &&
                            TryString(cd, "from", out var fromM) &&
                            TryString(cd, "to", out var toM))
                        {
                            // Without a valid color, the link gets HasColor false and white as its
                            // Color.
                            bool hasCol = TryColor(cd, "color", out var col);
                            MergedConnections.Add(new CustomConnectionSpec
                            {
                                FromMoon = fromM,
                                ToMoon = toM,
                                HasColor = hasCol,
                                Color = col
                            });
                        }
                    }
                }

                // Reached only when the file was read and its root was an object, so the count
                // reflects files that were merged.
                LoadedFileCount++;
            }
            catch (Exception ex)
            {
                // Read or merge errors are logged with the file name only, and the remaining files
                // still merge.
                Plugin.Log.LogWarning($"StarMapCustom: failed to parse '{Path.GetFileName(path)}': {ex.Message}");
            }
        }

        // ---- small JSON value helpers ----

        static bool TryString(Dictionary<string, object> d, string key, out string? val)
        {
            // Blank or whitespace-only strings count as absent, so an empty value cannot clear a
            // field set by an earlier source; non-string values also fail.
            if (d.TryGetValue(key, out var o) && o is string s && !string.IsNullOrWhiteSpace(s))
            {
                val = s.Trim();
                return true;
            }

            val = null;
            return false;
        }

        static bool TryFloat(Dictionary<string, object> d, string key, out float val)
        {
            // Accepts JSON numbers and numeric strings; strings parse with the invariant culture,
            // so "1.5" works but "1,5" does not.
            if (d.TryGetValue(key, out var o))
            {
                switch (o)
                {
                    case double dd:
                        val = (float)dd;
                        return true;
                    case long ll:
                        val = ll;
                        return true;
                    case string ss when float.TryParse(ss, NumberStyles.Float, CultureInfo.InvariantCulture, out val):
                        return true;
                }
            }

            val = 0;
            return false;
        }

        static bool TryBool(Dictionary<string, object> d, string key, out bool val)
        {
            // Only real JSON booleans count; the string "true" or the number 1 is treated as
            // absent.
            if (d.TryGetValue(key, out var o) && o is bool b)
            {
                val = b;
                return true;
            }

            val = false;
            return false;
        }

        static bool TryColor(Dictionary<string, object> d, string key, out Color col)
        {
            if (TryString(d, key, out var s))
            {
                // A leading '#' is added when missing, so "72F09E" and "#72F09E" parse to the same
                // colour; unparseable text leaves the field unset and yields white.
                if (!s!.StartsWith("#")) s = "#" + s;
                if (ColorUtility.TryParseHtmlString(s, out col)) return true;
            }

            col = Color.white;
            return false;
        }

        /// <summary>
        /// Copies every field. A field added to CustomGroupSpec must also be copied here, or values
        /// registered in code lose it on each Reload.
        /// </summary>
        static CustomGroupSpec CloneGroup(CustomGroupSpec g) => new()
        {
            Name = g.Name, Order = g.Order, HasColor = g.HasColor, Color = g.Color,
            System = g.System, SystemLabel = g.SystemLabel,
            HasStarColor = g.HasStarColor, StarColor = g.StarColor, StarSize = g.StarSize,
            StarLabel = g.StarLabel, StarStyle = g.StarStyle,
            Speed = g.Speed, Belts = g.Belts, ExtraPlanets = g.ExtraPlanets
        };

        /// <summary>
        /// Same rule for CustomMoonSpec: a new field left out here is dropped from code-registered
        /// moons on every Reload, and TryMergeJsonFile needs a matching read for files.
        /// </summary>
        static CustomMoonSpec CloneMoon(CustomMoonSpec m) => new()
        {
            Group = m.Group, OrbitBody = m.OrbitBody, SameBodyAs = m.SameBodyAs, Subtitle = m.Subtitle,
            HasPosition = m.HasPosition, X = m.X, Y = m.Y,
            HasSize = m.HasSize, Size = m.Size,
            HasSelling = m.HasSelling, IsSelling = m.IsSelling,
            HasColor = m.HasColor, Color = m.Color,
            HasColorDark = m.HasColorDark, ColorDark = m.ColorDark,
            HasAccent = m.HasAccent, Accent = m.Accent,
            Style = m.Style,
            HasRing = m.HasRing, Ring = m.Ring,
            HasRingColor = m.HasRingColor, RingColor = m.RingColor,
            HasRingTilt = m.HasRingTilt, RingTilt = m.RingTilt,
            IconPath = m.IconPath, DirectSprite = m.DirectSprite,
            HasSpeed = m.HasSpeed, Speed = m.Speed,
            HasLane = m.HasLane, Lane = m.Lane,
            HasPhase = m.HasPhase, Phase = m.Phase,
            HasOrbitDistance = m.HasOrbitDistance, OrbitDistance = m.OrbitDistance,
            HasHideOrbit = m.HasHideOrbit, HideOrbit = m.HideOrbit,
            HasOrbitColor = m.HasOrbitColor, OrbitColor = m.OrbitColor,
            HasHiddenUntilRouted = m.HasHiddenUntilRouted, HiddenUntilRouted = m.HiddenUntilRouted
        };

        /// <summary>
        /// Same rule for CustomBodySpec: every field must be copied here to survive Reload.
        /// </summary>
        static CustomBodySpec CloneBody(CustomBodySpec b) => new()
        {
            Name = b.Name, Label = b.Label, Subtitle = b.Subtitle, Group = b.Group,
            HasPosition = b.HasPosition, X = b.X, Y = b.Y,
            HasSize = b.HasSize, Size = b.Size,
            HasColor = b.HasColor, Color = b.Color,
            HasColorDark = b.HasColorDark, ColorDark = b.ColorDark,
            HasAccent = b.HasAccent, Accent = b.Accent,
            Style = b.Style,
            HasRing = b.HasRing, Ring = b.Ring,
            HasRingColor = b.HasRingColor, RingColor = b.RingColor,
            HasRingTilt = b.HasRingTilt, RingTilt = b.RingTilt,
            HasOrbitColor = b.HasOrbitColor, OrbitColor = b.OrbitColor,
            Hidden = b.Hidden, IconPath = b.IconPath, DirectSprite = b.DirectSprite,
            HasSpeed = b.HasSpeed, Speed = b.Speed, Orbit = b.Orbit,
            HasLane = b.HasLane, Lane = b.Lane,
            HasPhase = b.HasPhase, Phase = b.Phase,
            HasOrbitDistance = b.HasOrbitDistance, OrbitDistance = b.OrbitDistance,
            HasHideOrbit = b.HasHideOrbit, HideOrbit = b.HideOrbit
        };

        // ---------------------------------------------------------------
        // Tiny JSON parser (objects, arrays, strings, numbers, true/false/null, // comments)
        // ---------------------------------------------------------------
        sealed class MiniJson
        {
            /// <summary>
            /// Holds the input text and the read cursor; Parse creates a fresh instance for each
            /// call.
            /// </summary>
            readonly string _s;
            int _i;

            /// <summary>
            /// Null input is treated as an empty string, which parses to null.
            /// </summary>
            MiniJson(string s) => _s = s ?? "";

            public static object? Parse(string s) => new MiniJson(s).ReadValue();

            void SkipWs()
            {
                // Skips whitespace and // comments up to the end of the line; block comments are
                // not recognised, and a lone '/' stops skipping.
                while (_i < _s.Length)
                {
                    char c = _s[_i];
                    if (char.IsWhiteSpace(c)) { _i++; continue; }
                    if (c == '/' && _i + 1 < _s.Length && _s[_i + 1] == '/')
                    {
                        _i += 2;
                        while (_i < _s.Length && _s[_i] != '\n') _i++;
                        continue;
                    }

                    break;
                }
            }

            object? ReadValue()
            {
                SkipWs();
                // Running out of input yields null rather than an error.
                if (_i >= _s.Length) return null;
                char c = _s[_i];
                if (c == '{') return ReadObject();
                if (c == '[') return ReadArray();
                if (c == '"') return ReadString();
                // Keywords are matched at the cursor and consumed by their exact length; anything
                // not starting an object, array, string or keyword is read as a number.
                if (c == 't' && _s.Substring(_i).StartsWith("true")) { _i += 4; return true; }
                if (c == 'f' && _s.Substring(_i).StartsWith("false")) { _i += 5; return false; }
                if (c == 'n' && _s.Substring(_i).StartsWith("null")) { _i += 4; return null; }
                return ReadNumber();
            }

            Dictionary<string, object?> ReadObject()
            {
                // Keys compare case-insensitively, and a repeated key keeps the last value.
                var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                _i++; // {
                while (true)
                {
                    SkipWs();
                    // An unterminated object ends at the end of input with whatever was read so
                    // far.
                    if (_i >= _s.Length) break;
                    if (_s[_i] == '}') { _i++; break; }
                    // Keys are expected as quoted strings. A missing colon or comma is tolerated
                    // because each is consumed only when present, which is also why a trailing
                    // comma before '}' is accepted.
                    string key = ReadString() ?? "";
                    SkipWs();
                    if (_i < _s.Length && _s[_i] == ':') _i++;
                    dict[key] = ReadValue();
                    SkipWs();
                    if (_i < _s.Length && _s[_i] == ',') _i++;
                }

                return dict;
            }

            List<object?> ReadArray()
            {
                var list = new List<object?>();
                _i++; // [
                while (true)
                {
                    SkipWs();
                    if (_i >= _s.Length) break;
                    // Arrays follow the same tolerant rules as objects: optional commas, an
                    // allowed trailing comma, and end of input closes the array.
                    if (_s[_i] == ']') { _i++; break; }
                    list.Add(ReadValue());
                    SkipWs();
                    if (_i < _s.Length && _s[_i] == ',') _i++;
                }

                return list;
            }

            string? ReadString()
            {
                // Returns null without moving when the cursor is not on a quote, which ReadObject
                // turns into an empty key.
                if (_i >= _s.Length || _s[_i] != '"') return null;
                _i++;
                var sb = new StringBuilder();
                while (_i < _s.Length)
                {
                    char c = _s[_i++];
                    if (c == '"') break;
                    // Escaped n, r and t map to control characters, and any other escaped
                    // character is kept literally, so an escaped quote gives a quote and an
                    // escaped backslash gives a backslash; u sequences are not decoded and keep
                    // the letter u.
                    if (c == '\\' && _i < _s.Length)
                    {
                        char e = _s[_i++];
                        switch (e)
                        {
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            default: sb.Append(e); break;
                        }
                    }
                    else sb.Append(c);
                }

                return sb.ToString();
            }

            object ReadNumber()
            {
                // Consumes a run of digits and the characters - + . e E, then lets double.TryParse
                // judge it; e.g. '-1.5e2' gives -150 and '1.2.3' gives 0.
                int start = _i;
                while (_i < _s.Length && (char.IsDigit(_s[_i]) || "-+.eE".IndexOf(_s[_i]) >= 0)) _i++;
                string tok = _s.Substring(start, _i - start);
                // skip a stray character so malformed input cannot stall the parser
                if (_i == start && _i < _s.Length) _i++;
                // Anything TryParse rejects becomes 0 instead of throwing, so a malformed value
                // reads as zero.
                if (double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    return d;
                return 0d;
            }
        }
    }
}
