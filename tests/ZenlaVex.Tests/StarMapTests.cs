using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

namespace ZenlaVex.Tests;

public class StarMapTests
{
    // What the host printed for each typed line, in order: [0] before the first line, [i] after
    // the i-th one.
    private static string[] Steps(string output) => Regex.Split(output, @"(?<=orbiting [^\n]* ----)\n> ");

    private static void NothingThrown(string output)
    {
        Assert.DoesNotContain("[Warning", output);
        Assert.DoesNotContain("[Error", output);
        Assert.DoesNotContain("Exception", output);
    }

    // `moons` opens the map, `starmap` or `map` closes and opens it, `moons text` shows the
    // list once, and leaving the terminal closes it.
    [Fact]
    public void MoonsOpensTheMapAndStarmapTogglesIt()
    {
        string output = Host.Run("moons\nstarmap\nmap\nmoons text\nmoons\n<quit>");
        var s = Steps(output);
        Assert.Contains("STAR MAP  ·  6/6 OPEN", s[1]);
        Assert.Contains("←/→ SYSTEM:", s[1]);
        Assert.Contains(" Rend</color> <color=#FFD859>$550</color>", s[1]);
        Assert.Contains("←/→ systems | ↓ enter | type moon + Enter | moons text", s[1]);
        Assert.Contains("Star Map toggled OFF.", s[2]);
        Assert.DoesNotContain("STAR MAP  ·", s[2]);
        Assert.Contains("STAR MAP  ·", s[3]);
        Assert.DoesNotContain("STAR MAP", s[4]);
        Assert.Contains("Titan", s[4]);
        Assert.Contains("STAR MAP  ·", s[5]);
        Assert.DoesNotContain("STAR MAP", s[6]);
        NothingThrown(output);
    }

    // `moons text` while the map is off leaves nothing behind that keeps `moons` from opening it
    // once it is on again.
    [Fact]
    public void MoonsTextWhileOffDoesNotHoldBackTheMap()
    {
        var s = Steps(Host.Run("starmap off\nmoons text\nstarmap on\nmoons"));
        Assert.DoesNotContain("STAR MAP  ·", s[2]);
        Assert.Contains("STAR MAP  ·", s[4]);
    }

    // Presets, grouping, links, info and hide answer; a pick in the settings menu redraws
    // the open map, and Off closes it.
    [Fact]
    public void PresetAndSettingCommandsAnswerAndRedraw()
    {
        string output = Host.Run("starmap off\nmoons\nstarmap classic\nstarmap risk\nstarmap mod\nstarmap group price\n"
            + "starmap hide\nstarmap links chain\nstarmap group foo\nstarmap links foo\nstarmap info\n"
            + "starmap\n<settings>\n<pick Star map=ByRisk>\n<pick Star map=Off>");
        var s = Steps(output);
        Assert.Contains("Star map on 'moons': OFF.", s[1]);
        Assert.DoesNotContain("STAR MAP", s[2]);
        Assert.Contains("Experimentation", s[2]);
        Assert.Contains("STAR MAP  ·  6/6 OPEN", s[3]);
        Assert.Contains("STAR MAP [BYRISK]", s[4]);
        Assert.Contains("RISK D / C", s[4]);
        Assert.Contains("STAR MAP [BYMOD]", s[5]);
        Assert.Contains("NO SERVICE + BIG GRIN", s[5]);
        Assert.Contains("FREE + MID", s[6]);
        Assert.Contains("Star Map closed.", s[7]);
        Assert.Contains("Moon connections set to: Chain.", s[8]);
        Assert.Contains("Grouping options: auto, price, risk, mod, custom", s[9]);
        Assert.Contains("Connection options: auto, hub, chain, custom, none", s[10]);
        Assert.Contains("Preset       : ByMod", s[11]);
        Assert.Contains("Grouping     : Price", s[11]);
        Assert.Contains("Connections  : Chain", s[11]);
        Assert.Contains("STAR MAP [BYMOD]", s[12]);
        Assert.Contains("STAR MAP [BYRISK]", s[14]);
        Assert.DoesNotContain("STAR MAP", s[15]);
        NothingThrown(output);
    }

    // Arrows move through systems, planets and moons and back; the sector words change
    // sector and keep it, `all` goes back to the whole map; Enter on a moon opens its briefing.
    [Fact]
    public void KeysAndSectorWordsNavigateTheMap()
    {
        string output = Host.Run("moons\n<right>\n<left>\n<down>\n<right>\n<down>\n<up>\n<backspace>\n"
            + "next\nprev\nt1\nall\n<pgdn>\n<down>\n<right>\n<down>\n<enter>");
        var s = Steps(output);
        Assert.Contains("<b>[ ALL (6) ]</b>", s[1]);
        Assert.Contains("<b>[ OPEN + TIER (7) ]</b>", s[2]);
        Assert.Contains("<b>[ ALL (6) ]</b>", s[3]);
        Assert.Contains("<b>[ GORDION ]</b></color>  <color=#789A82>(1/5)", s[4]);
        Assert.Contains("<b>[ NO SERVICE ]</b></color>  <color=#789A82>(2/5)", s[5]);
        Assert.Contains("<b>[ VOW ]</b></color>  <color=#789A82>(1/1)", s[6]);
        Assert.Contains("»Vow", s[6]);
        Assert.Contains("<b>[ NO SERVICE ]</b>", s[7]);
        Assert.Contains("<b>[ ALL (6) ]</b>", s[8]);
        Assert.Contains("<b>[ OPEN + TIER (7) ]</b>", s[9]);
        Assert.Contains("<b>[ ALL (6) ]</b>", s[10]);
        Assert.Contains("STAR MAP  ·  6/6 OPEN  ·  TIER 1\n", s[11]);
        Assert.Contains("STAR MAP  ·  6/6 OPEN\n", s[12]);
        Assert.Contains("<b>[ OPEN + TIER (7) ]</b>", s[13]);
        Assert.Contains("ROUTE BRIEFING  ·  56 VOW", s[17]);
        NothingThrown(output);
    }

    // A route from the map shows the briefing with cost and status, DENY goes back to the
    // whole map, INFO shows the dossier, CONFIRM engages the autopilot and charts the moon.
    [Fact]
    public void BriefingsRouteDenyInfoAndConfirm()
    {
        string output = Host.Run("moons\nroute titan\ndeny\ninfo rend\nmoons\nroute vow\nconfirm");
        var s = Steps(output);
        Assert.Contains("ROUTE BRIEFING  ·  8 TITAN", s[2]);
        Assert.Contains("AWAITING CONFIRM", s[2]);
        Assert.Contains("TRIP COST</color>   <color=#FFD859>$700</color>", s[2]);
        Assert.Contains("STAR MAP  ·  6/6 OPEN", s[3]);
        Assert.Contains("←/→ SYSTEM:", s[3]);
        Assert.Contains("MOON DOSSIER  ·  85 REND", s[4]);
        Assert.Contains("STAR MAP  ·  6/6 OPEN", s[5]);
        Assert.Contains("AUTOPILOT ENGAGED  ·  56 VOW", s[7]);
        Assert.Contains("charted moon 'Vow'", s[7]);
        Assert.Contains("orbiting 56 Vow", s[7]);
        NothingThrown(output);
    }

    // While the map shows the HUD fades out and the texture is at screen height; a theme
    // picked in the settings recolours it; after leaving both come back.
    [Fact]
    public void MapFadesTheHudSharpensTheScreenAndTakesTheTheme()
    {
        string output = Host.Run("moons\n<settings>\n<pick Terminal theme=Amber>\n<right>\n<quit>\n<use>");
        var s = Steps(output);
        Assert.Contains("HUD alpha 1.00", s[0]);
        Assert.Matches("texture 1440x1080, .*HUD alpha 0.00", s[1]);
        Assert.Contains("<color=#45EC70><b>[ ALL (6) ]</b>", s[1]);
        Assert.Contains("<b>[ OPEN + TIER (7) ]</b>", s[4]);
        Assert.DoesNotContain("45EC70", s[4]);
        Assert.Contains("texture 800x600", s[5]);
        Assert.Contains("HUD alpha 1.00", s[6]);
        NothingThrown(output);
    }
}

// The map as the player's terminal shows it mid-typing, and over other screens: one ship in this
// process, so each test opens the map itself.
[Collection("ship")]
public class StarMapShipTests
{
    private readonly ShipFixture _fixture;

    public StarMapShipTests(ShipFixture fixture) => _fixture = fixture;

    // From a fresh start of the terminal, whatever an earlier test left.
    private void OpenMap()
    {
        _fixture.Ship.Terminal.BeginUsingTerminal();
        _fixture.Ship.Type("starmap hide");
        _fixture.Ship.Type("starmap");
        Assert.Contains("←/→ SYSTEM:", _fixture.Seen);
    }

    // A moon's name typed (one frame, nothing submitted) focuses that moon; a word of three
    // letters or more that names no moon says so.
    [Fact]
    public void TypingFocusesAMoonLiveAndAnUnknownWordSaysSo()
    {
        OpenMap();
        var terminal = _fixture.Ship.Terminal;
        terminal.screenText.text += "vow";
        _fixture.Ship.Frames(1);
        Assert.Contains("»Vow", _fixture.Seen);
        Assert.Contains("56 VOW  <color=#73F09E>[OPEN]</color>", _fixture.Seen);
        terminal.screenText.text = terminal.screenText.text[..^3] + "xyzzy";
        _fixture.Ship.Frames(1);
        Assert.Contains("no moon matches \"xyzzy\"", _fixture.Seen);
        Assert.DoesNotContain("»Vow", _fixture.Seen);

        // More moons than the list has rows: the last one in the list, typed, shows in it.
        var round = _fixture.Ship.Round;
        var (levels, catalogue) = (round.levels, terminal.moonsCatalogueList);
        try
        {
            var extra = Enumerable.Range(0, 10).Select(k =>
            {
                var level = ScriptableObject.CreateInstance<SelectableLevel>();
                (level.name, level.PlanetName, level.levelID, level.planetHasTime) = ("Extra" + k, $"{90 + k} Extra{k}", levels.Length + k, true);
                return level;
            }).ToArray();
            (round.levels, terminal.moonsCatalogueList) = (levels.Concat(extra).ToArray(), catalogue.Concat(extra).ToArray());
            OpenMap();
            terminal.screenText.text += "titan";
            _fixture.Ship.Frames(1);
            Assert.Contains("»Titan", _fixture.Seen);
        }
        finally
        {
            (round.levels, terminal.moonsCatalogueList) = (levels, catalogue);
            OpenMap();
        }
    }

    // A node with an image (the game's VIEW MONITOR) or a video closes the map.
    [Fact]
    public void ANodeWithAnImageOrVideoClosesTheMap()
    {
        OpenMap();
        _fixture.Ship.Type("view monitor");
        Assert.DoesNotContain("STAR MAP", _fixture.Seen);
        var video = ScriptableObject.CreateInstance<TerminalNode>();
        video.displayVideo = new VideoClip();
        OpenMap();
        _fixture.Ship.Terminal.LoadNewNode(video);
        _fixture.Ship.Frames(1);
        Assert.DoesNotContain("STAR MAP", _fixture.Seen);
    }
}
