/*
 * Tests how the star map reads custom map files and other mods' state, using the ship shared by
 * the "ship" collection, plus one per-save charting test that runs in its own host process. The
 * shared-ship tests change files, mod tables and settings, then undo them in finally blocks and
 * reload the map, so later tests in this process find the map as it was. The charting test writes
 * its starting files through Host.Run's prepare callback, then checks the printed output and the
 * discovered-moons file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LethalLevelLoader;
using Xunit;

namespace ZenlaVex.Tests;

// Custom maps and the other mods the map reads, in the shared ship of this test process.
[Collection("ship")]
public class StarMapDataTests
{
    private readonly ShipFixture _fixture;
    public StarMapDataTests(ShipFixture fixture) => _fixture = fixture;

    [Fact]
    public void CustomMapsReloadReportABrokenFileAndExport()
    {
        var ship = _fixture.Ship;
        var map = new MapView(_fixture);
        string custom = Path.Combine(_fixture.Folder, "config", "ZenlaVex", "starmap_custom.json");
        string pack = Path.Combine(_fixture.Folder, "plugins", "pack", "pack.starmap.json");
        // The config folder needs no creating, since the example file checked below is already in
        // it; File.WriteAllText won't create the pack folder.
        Directory.CreateDirectory(Path.GetDirectoryName(pack));
        try
        {
            Assert.True(File.Exists(Path.Combine(_fixture.Folder, "config", "ZenlaVex", "starmap_example.json")));
            ship.Type("starmap group auto");
            map.Open();
            // Lumen is named only in the custom file, so before the reload it must be absent.
            Assert.Null(map.Node("Body_Lumen"));
            // A mod's file gives the group; the player's file (comments, trailing commas) a body,
            // a moon on it in that group, and a link.
            File.WriteAllText(pack, "{ \"groups\": { \"Deep Field\": { \"color\": \"#FF00AA\" } } }");
            File.WriteAllText(custom, """
                {
                  // for the host's moons
                  "bodies": { "Lumen": { "style": "ice", "size": 2, }, },
                  "moons": { "Rend": { "group": "Deep Field", "orbit": "Lumen", }, },
                  "connections": [ { "from": "Vow", "to": "Experimentation", "color": "#FF00FF" }, ],
                }
                """);
            ship.Type("starmap reload");
            Assert.NotNull(map.Node("Body_Lumen"));
            // Links are drawn at alpha 36, so the custom link's #FF00FF shows up as (255, 0, 255,
            // 36) among the line colours.
            Assert.Contains(new UnityEngine.Color32(255, 0, 255, 36), map.LineColours());
            ship.Type("route rend");
            // Routing to Rend opens its briefing, which shows the group from the mod's file and
            // that group's colour.
            Assert.Contains("SECTOR:</color> DEEP FIELD", _fixture.Seen);
            Assert.Contains("<color=#FF00AA>", _fixture.Seen);
            // Denying leaves the route unconfirmed, so the ship's state stays unchanged for what
            // follows.
            ship.Type("deny");

            // Not JSON at all: the failure is logged, the map still opens, and the custom data is
            // dropped, so Lumen disappears.
            File.WriteAllText(custom, "moons: Rend");
            ship.Type("starmap reload");
            Assert.Contains("StarMapCustom: failed to parse 'starmap_custom.json'", _fixture.Log.ToString());
            Assert.Contains("MOONS (", _fixture.Seen);
            Assert.Null(map.Node("Body_Lumen"));

            ship.Type("starmap export");
            string export = File.ReadAllText(Path.Combine(_fixture.Folder, "config", "ZenlaVex", "starmap_export.json"));
            // Each level is keyed by the second word of its PlanetName, so "41 Experimentation"
            // must appear as "Experimentation": {.
            foreach (var level in ship.Levels)
                Assert.Contains($"\"{level.PlanetName.Split(' ')[1]}\": {{", export);
        }
        finally
        {
            // Deleting both files and reloading puts the shared ship's map back for the other
            // tests, even after a failed assert.
            File.Delete(custom);
            File.Delete(pack);
            ship.Type("starmap reload");
        }
    }

    [Fact]
    public void MapReadsTheOtherMods()
    {
        var ship = _fixture.Ship;
        var map = new MapView(_fixture);
        // Levels[4] is Offense, whose LethalLevelLoader route lock is set below.
        LevelManager.TryGetExtendedLevel(ship.Levels[4], out var offense);
        try
        {
            BaconCards.Moons.Tiers["Rend"] = 1;
            BaconCards.Moons.Curses["Rend"] = 50;
            BaconCards.Moons.Locked.Add("Titan");
            offense.IsRouteLocked = true;
            ship.Type("starmap group auto");
            ship.Type("other");
            // Open types "starmap" up to twice, until the full list shows.
            map.Open();
            // All six moons, the two locked ones (BaconCards', LethalLevelLoader's) masked.
            Assert.Contains("MOONS (6)", _fixture.Seen);
            Assert.DoesNotContain("Titan", _fixture.Seen);
            Assert.DoesNotContain("Offense", _fixture.Seen);
            ship.Type("route rend");
            Assert.Contains("TIER 1", _fixture.Seen);
            Assert.Contains("$825", _fixture.Seen); // $550 with a 50% curse

            ship.Type("deny");
            ship.Type("route vow");
            // The briefing is worked out when it's shown, so after raising the scrap value the
            // route is denied and shown again; doubling the value must double the estimated loot.
            int loot = Loot();
            BaconGameRules.GameSetup.ScrapValue = 2f;
            ship.Type("deny");
            ship.Type("route vow");
            Assert.Equal(2 * loot, Loot());

            // GeneralImprovements' command history: the up arrows while the map is open leave it
            // where it was, so after leaving and using the terminal again it recalls 'starmap'.
            ship.Type("other");
            ship.Type("starmap");
            Assert.Contains("MOONS (", _fixture.Seen);
            ship.Press("up");
            ship.Press("up");
            ship.Terminal.QuitTerminal();
            ship.Terminal.BeginUsingTerminal();
            ship.Press("up");
            Assert.EndsWith("\nstarmap", ship.Screen);
            ship.Type("");
        }
        finally
        {
            // The other mods' tables and the scrap value are shared by every test in this process,
            // so each change is undone.
            BaconCards.Moons.Tiers.Remove("Rend");
            BaconCards.Moons.Curses.Remove("Rend");
            BaconCards.Moons.Locked.Remove("Titan");
            offense.IsRouteLocked = false;
            BaconGameRules.GameSetup.ScrapValue = 1f;
        }
    }

    // The star map briefing's estimated loot in credits.
    private int Loot() => int.Parse(Regex.Match(_fixture.Seen, @"EST\. LOOT</color>\s+<color=#\w+>~\$([\d,]+)").Groups[1].Value.Replace(",", ""));
}

/// <summary>
/// Not in the "ship" collection: each run is a separate host process, so the charted moons come
/// only from the files written in prepare.
/// </summary>
public class StarMapChartingTests
{
    // Titan is hidden until routed; another save's charted Titan doesn't count for this one.
    [Fact]
    public void ConfirmedRoutesChartMoonsForTheSave()
    {
        string folder = null;
        string output = Host.Run("starmap\nroute titan\nconfirm\nroute vow\nconfirm\nmoons\nstarmap discover reset\nstarmap discover all", prepare: f =>
        {
            // Kept so the discovered-moons file can be read after the run ends.
            folder = f;
            Directory.CreateDirectory(Path.Combine(f, "config", "ZenlaVex"));
            File.WriteAllText(Path.Combine(f, "config", "ZenlaVex", "starmap_custom.json"), "{ \"moons\": { \"Titan\": { \"hiddenUntilRouted\": true } } }");
            File.WriteAllText(Path.Combine(f, "config", "ZenlaVex", "discovered_moons.json"), "{ \"OtherSave\": [\"Titan\"] }");
        });
        // What a line shows, up to the status line; a moon the map lists is a "> Name</color>" row.
        string Shown(string line) => output.After(line).Split("---- texture")[0];
        // Shown takes the output after the last echo of the typed line, up to the status line.
        Assert.DoesNotContain("Titan", Shown("starmap"));
        Assert.Contains("charted moon 'Titan' for save 'LCSaveFile1'", output);
        Assert.Contains("> Titan</color>", Shown("moons"));
        // Resetting this save's charting hides Titan again, and "discover all" shows it.
        Assert.DoesNotContain("Titan", Shown("starmap discover reset"));
        Assert.Contains("> Titan</color>", Shown("starmap discover all"));
        string charted = File.ReadAllText(Path.Combine(folder, "config", "ZenlaVex", "discovered_moons.json"));
        // The other save's entry survives this save's charting and reset.
        Assert.Contains("\"OtherSave\": [\"Titan\"]", charted);
        Assert.Contains("\"LCSaveFile1\": [", charted);
    }
}
