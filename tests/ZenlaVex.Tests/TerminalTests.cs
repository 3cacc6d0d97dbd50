/*
 * Checks the terminal pages as the player sees them, by typing commands and checking what comes
 * back. TerminalTests gives Host.Run a script of typed lines and bracketed actions such as
 * <settings>, <pick …> or <quit>. A prepare callback can write config files into the run's folder
 * before it starts. Each test cuts the printed output down with After and IndexOf so that it
 * checks only one command's page. TerminalShipTests share one Ship through the "ship" collection.
 * Any of them that changes shared state (levels, weathers, MoonListApi hooks, terminal style) puts
 * it back in a finally block, so later tests start from the defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExampleHost;
using TMPro;
using UnityEngine;
using WeatherRegistry;
using Xunit;

namespace ZenlaVex.Tests;

// The terminal jobs, typed into the example host as a player would.
public class TerminalTests
{
    /// <summary>
    /// Turns a config text into a prepare callback that hands the text to Host.Config for the run's
    /// folder.
    /// </summary>
    private static Action<string> Config(string text) => folder => Host.Config(folder, text);

    // The line of a page that names the given moon.
    private static string Row(string page, string moon) => page.Split('\n').First(line => line.Contains(moon));

    [Fact]
    public void OtherPageNamesTheCommandsInPlace()
    {
        // Only the output after the typed `other` is checked, so text from the start of the run
        // cannot satisfy these asserts.
        string all = Host.Run("other").After("other");
        Assert.Contains(">SORT BONUS\nTo list moons with the best weather bonus first.", all);
        Assert.Contains(">MOON NAME\nTo see a moon's weather bonus, likely loot and interiors, day length and dangers. Then CONFIRM or DENY.", all);

        // With both plug-ins left out, the SORT BONUS entry and the weather-bonus wording go away.
        // The rest of the moon-name help stays.
        string bare = Host.Run("other", "--without mrov.WeatherRegistry,imabatby.lethallevelloader").After("other");
        Assert.DoesNotContain(">SORT BONUS", bare);
        Assert.Contains("To see a moon's likely loot, day length and dangers. Then CONFIRM or DENY.", bare);
    }

    [Fact]
    public void RoutePageShowsTheMoonsFactsThenConfirmOrDeny()
    {
        // `route nowhere` names no moon. `gordion` is typed bare and still leads to a CONFIRM that
        // takes the ship there.
        string output = Host.Run("route vow\ndeny\nroute nowhere\ngordion\nconfirm");
        string vow = output.After("route vow");
        // The page is cut at the next prompt, so the asserts below see only the Vow briefing and
        // not the cancel text after it.
        vow = vow[..vow.IndexOf("> deny", StringComparison.Ordinal)];
        // For Vow's weather (Foggy), the value bonus is +15% and the amount bonus is +20%.
        Assert.Matches(@"WEATHER.*Foggy</color> <color=#FFD24D>\$\+15%</color> <color=#6BD9FF>▪\+20%", vow);
        Assert.Contains("about $720 (16 items)", vow);
        Assert.Contains("Facility 58%, Mansion 27%, Mineshaft 15%", vow);
        Assert.Contains("13.6 min", vow);
        Assert.Contains("risk C; Bracken, Thumper, Eyeless dog", vow);
        // The confirm prompt comes after the DANGERS line, one more line and a blank line.
        Assert.Matches(@"DANGERS.*\n.*\n\nPlease CONFIRM or DENY\.", vow);
        // The star map's briefing words the same bonus.
        Assert.Contains("+15% VALUE · +20% AMOUNT", vow);
        Assert.Contains("You have cancelled the order.", output.After("deny"));
        Assert.Contains("[There was no action supplied with the word.]", output.After("route nowhere"));

        string company = output.After("gordion");
        company = company[..company.IndexOf("> confirm", StringComparison.Ordinal)];
        // The Company moon has no clock and buys scrap at 80%. It shows neither loot nor a scrap
        // bonus.
        Assert.Contains("It is currently no time on this moon.", company);
        Assert.Matches(@"SELLS SCRAP.*buying at 80%", company);
        Assert.Contains("no clock here", company);
        Assert.DoesNotContain("LOOT", company);
        Assert.DoesNotContain("SCRAP BONUS", company);
        Assert.Contains("orbiting 71 Gordion", output.After("confirm"));
    }

    [Fact]
    public void SortBonusListsTheBestBonusFirstAndSortNonePutsTheOrderBack()
    {
        // The star map is turned off so that `sort` prints text pages that the regex can read.
        string output = Host.Run("starmap off\nsort bonus\nsort none");
        // Picks moon names, in order, from rows that start with two spaces and have a yellow $
        // price after the name.
        string[] Order(string page) => Regex.Matches(page, @"^  (\w+) +<color=#FFD24D>\$\d", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
        string sorted = output.After("sort bonus");
        sorted = sorted[..sorted.IndexOf("> sort none", StringComparison.Ordinal)];
        // `sort bonus` puts Titan first. `sort none` brings back the catalogue order, which starts
        // with Gordion.
        Assert.Equal(new[] { "Titan", "Assurance", "Offense", "Vow", "Gordion", "Experimentation", "Rend" }, Order(sorted));
        Assert.Equal(new[] { "Gordion", "Experimentation", "Assurance", "Vow", "Offense", "Rend", "Titan" }, Order(output.After("sort none")));
    }

    // Normal keeps the game's size, High is 1.5x and Max the screen's 1080 lines; baconfixer.cfg
    // counts only on a first run. Leaving the terminal puts the game's size back.
    [Theory]
    [InlineData("Normal", null, "800x600")]
    [InlineData("High", "Max", "1200x900")]
    [InlineData(null, "Max", "1440x1080")]
    public void QualitySizesTheTextureWhileTheTerminalIsInUse(string ours, string baconFixers, string size)
    {
        // Our config and baconfixer.cfg are each written only when the case gives a value. The
        // config folder is created in every case.
        string output = Host.Run("other\n<quit>\n<use>", prepare: folder =>
        {
            if (ours != null) Host.Config(folder, $"[Terminal]\nQuality = {ours}\n");
            Directory.CreateDirectory(Path.Combine(folder, "config"));
            if (baconFixers != null) File.WriteAllText(Path.Combine(folder, "config", "baconfixer.cfg"), $"[Terminal]\nQuality = {baconFixers}\n");
        });
        // Case 2: our High wins over the other file's Max, so 800x600 becomes 1200x900 at 1.5x.
        // Case 3: with no setting of ours, Max gives 1080 lines, which is 1440x1080 at the same
        // 4:3 shape.
        Assert.Contains($"---- texture {size},", output.After("other"));
        // After leaving the terminal the texture is 800x600 again, and the next <use> brings back
        // the chosen size.
        Assert.Contains("---- texture 800x600,", output.After("<quit>"));
        Assert.Contains($"---- texture {size},", output.After("<use>"));
    }

    [Fact]
    public void ThemeAndStyleRepaintTheTerminalAndChangeLive()
    {
        // The Amber theme with Retro style shows upper case at size 20. Picking Compact keeps the
        // amber colour but drops to normal case at 17. Picking Original changes only the colour.
        string output = Host.Run("starmap off\nmoons\n<settings>\n<pick Terminal style=Compact>\n<pick Terminal theme=Original>",
            prepare: Config("[Terminal]\nTheme = Amber\nStyle = Retro\n"));
        Assert.Contains("text #FFB000 UpperCase 20,", output.After("moons"));
        Assert.Contains("<color=#FFF4D6>MOONS</color>", output.After("moons"));
        Assert.Contains("text #FFB000 Normal 17,", output.After("<pick Terminal style=Compact>"));
        Assert.Contains("text #08E640 Normal 17,", output.After("<pick Terminal theme=Original>"));
    }

    [Fact]
    public void ClassicStyleColoursTerminalFormattersPages()
    {
        // Classic style with the Amber theme recolours the store, moon and route pages that
        // TerminalFormatter draws.
        string output = Host.Run("starmap off\nstore\nmoons\nroute vow", prepare: Config("[Terminal]\nTheme = Amber\nStyle = Classic\n"));
        string store = output.After("store");
        Assert.Contains("<color=#FFF4D6>║  COMPANY STORE  ║</color>", store);
        Assert.Contains("<color=#FFF4D6>[ITEMS]</color>", store);
        Assert.Contains("* Shovel          <color=#7DFF9E>(-20%)</color>    <color=#FFF0B0>$24</color>  <color=#8FD3FF>×0</color>", store);
        Assert.Contains("* Rend             <color=#FFF0B0>$550</color>", output.After("moons"));
        Assert.Contains("INTERIOR: <color=#8FD3FF>Facility 58%, Mansion 27%, Mineshaft 15%</color>", output.After("route vow"));
    }

    [Fact]
    public void ModernStyleDrawsMoonsAndStoreAsTables()
    {
        // No style is configured, so the default Modern tables are drawn.
        string output = Host.Run("starmap off\nmoons\nstore");
        string moons = output.After("moons");
        Assert.Contains("MOON             PRICE   WEATHER", moons);
        // Assurance is Rainy: +10% value and +40% amount. Clear Rend is dimmed with alpha 99
        // instead.
        Assert.Contains("<color=#5EA8FF>Rainy</color> <color=#FFD24D>$+10%</color> <color=#6BD9FF>▪+40%</color>", Row(moons, "Assurance"));
        Assert.Contains("<alpha=#99>Clear", Row(moons, "Rend"));
        Assert.Contains(" amount: the weather's scrap bonus", moons);
        string store = output.After("store");
        Assert.Contains("<alpha=#99>PRICE<alpha=#FF>  <alpha=#99>OWNED", store);
        Assert.Contains("Shovel          <color=#8CFF8C>-20%</color>    <color=#FFD24D>$24</color>      <color=#6BD9FF>0</color>", store);
    }

    [Fact]
    public void PagesFallBackWithoutTerminalFormatterOrWeatherRegistry()
    {
        // Without TerminalFormatter the pages fall back to the plain "* Moon (Weather)" and
        // "Price: $24" forms.
        string plain = Host.Run("starmap off\nmoons\nstore", "--without TerminalFormatter");
        Assert.Contains("* Assurance (Rainy)", plain.After("moons"));
        Assert.Contains("* Shovel  //  Price: $24  (20% OFF!)", plain.After("store"));

        string noWeather = Host.Run("starmap off\nmoons", "--without mrov.WeatherRegistry");
        // Without WeatherRegistry the row ends at the weather name, and no bonus text appears
        // anywhere.
        Assert.EndsWith("<color=#5EA8FF>Rainy</color>", Row(noWeather.After("moons"), "Assurance"));
        Assert.DoesNotContain("scrap bonus", noWeather);
        // Neither fallback run may log a warning or an exception.
        foreach (string output in new[] { plain, noWeather })
        {
            Assert.DoesNotContain("Warning", output);
            Assert.DoesNotContain("Exception", output);
        }
    }

    [Fact]
    public void ShipMonitorIsColouredWithClearAndPercentages()
    {
        string output = Host.Run("route assurance\nconfirm\nroute gordion\nconfirm");
        string rainy = output.After("route assurance\nconfirm");
        rainy = rainy[..rainy.IndexOf("> route gordion", StringComparison.Ordinal)];
        // On Assurance the monitor shows the Rainy multipliers: value +10% and amount +40%.
        Assert.Contains("ORBITING:<color=#FFFFFF> 220 Assurance</color>", rainy);
        Assert.Contains("WEATHER:<color=#5EA8FF> Rainy</color>", rainy);
        Assert.Contains("MULTIPLIERS: <color=#FFD24D>＄+10%</color> <color=#8CFF8C>▼+40%</color>", rainy);
        string clear = output.After("confirm");
        // Clear weather has no multipliers, so the monitor writes "none".
        Assert.Contains("WEATHER:<color=#FF6B6B> Clear</color>", clear);
        Assert.Contains("MULTIPLIERS: <color=#D8F0F0>none</color>", clear);
    }

    [Fact]
    public void SettingsRowsChangeThePlugInsSettings()
    {
        // Keeps the run's folder so that the saved config file can be read after the run.
        string folder = null;
        string output = Host.Run("<settings>\n<pick Terminal theme=Amber>\n<pick Motion blur=Off>\n<pause>", prepare: f => folder = f);
        string rows = output.After("<settings>");
        // The rows the plug-in adds sit 60 apart below Motion blur: -245, -305, -365.
        Assert.Contains("[row] Motion blur: [On, Off] = On  (y -100)\n[row] Terminal quality: [Normal, High, Max] = High  (y -245)\n"
            + "[row] Terminal theme: [Original, Amber, Ice, Company, Vapor, Mono] = Original  (y -305)\n"
            + "[row] Terminal style: [Modern, Compact, Retro, Classic] = Modern  (y -365)\n", rows);
        Assert.Contains("text #FFB000", output.After("<pick Terminal theme=Amber>"));
        Assert.Contains("[row] Motion blur: [On, Off] = Off", output.After("<pick Motion blur=Off>"));
        // After <pause> the settings are shown again and still read Amber, so the pick was kept.
        Assert.Contains("[row] Terminal theme: [Original, Amber, Ice, Company, Vapor, Mono] = Amber  (y -305)", output.After("<pause>"));
        // The file holds the picked theme and also the untouched Style and Quality values.
        string cfg = File.ReadAllText(Path.Combine(folder, "config", "zenlavex.cfg"));
        Assert.Contains("Theme = Amber", cfg);
        Assert.Contains("Style = Modern", cfg);
        Assert.Contains("Quality = High", cfg);
    }
}

// The calls another mod makes, and the rules behind what the pages show, on the shared ship.
[Collection("ship")]
public class TerminalShipTests
{
    private readonly Ship _ship;

    public TerminalShipTests(ShipFixture fixture) => _ship = fixture.Ship;

    /// <summary>
    /// Joins the screen with the texts the plug-in shows beside it, so the briefing's bonus line
    /// can be found too.
    /// </summary>
    private string Seen => _ship.Screen + "\n" + string.Join("\n", _ship.PluginTexts());

    private void Set(string caption, string option)
    {
        // The menu is destroyed right after the pick, so no settings menu stays open for the next
        // call.
        var menu = _ship.OpenSettings(false);
        Ship.Pick(menu, caption, option);
        UnityEngine.Object.DestroyImmediate(menu);
    }

    [Fact]
    public void MoonListApiGreysHiddenMoonsAndFilesGroups()
    {
        // The hide rule reads `on`. Setting it false in finally stops it hiding Vow for the tests
        // that come after.
        bool on = true;
        MoonListApi.HideDetails(level => on && level.name == "VowLevel");
        // Levels with ID below 4 go to group 0, named Near. The rest go to Far. Gordion lands in
        // Near and Offense in Far.
        MoonListApi.GroupBy(level => level.levelID < 4 ? 0 : 1, group => group == 0 ? "Near" : "Far");
        try
        {
            Set("Terminal style", "Modern");
            _ship.Type("sort none");
            string page = _ship.Screen;
            string vow = page.Split('\n').First(line => line.Contains("Vow"));
            // The hidden moon keeps its name but shows it in grey, with ??? for price and weather.
            Assert.Equal("  <color=#7A7A7A>Vow</color>                <color=#7A7A7A>???</color>   <color=#7A7A7A>???</color>", vow);
            Assert.Matches(@"·· NEAR ·+.*\n(.*\n)*.*Gordion.*\n(.*\n)*.*·· FAR ·+.*\n(.*\n)*.*Offense", page);

            Set("Terminal style", "Classic");
            _ship.Type("moons");
            Assert.Contains("<color=#7A7A7A>* Vow</color>", _ship.Screen);
            Assert.Contains("<color=#7A7A7A>???</color>", _ship.Screen.Split('\n').First(line => line.Contains("Vow")));
        }
        finally
        {
            on = false;
            // Passing nulls to GroupBy is how this test takes the grouping off again.
            MoonListApi.GroupBy(null, null);
            Set("Terminal style", "Modern");
        }
    }

    [Fact]
    public void GaletryIsNamedBesideTheCompanyWhenTheGameHasIt()
    {
        var levels = _ship.Round.levels;
        var galetry = ScriptableObject.CreateInstance<SelectableLevel>();
        galetry.name = "GaletryLevel";
        galetry.PlanetName = "47 Galetry";
        // Galetry gets the next free level ID after the existing levels. The original array is put
        // back in finally.
        galetry.levelID = levels.Length;
        _ship.Round.levels = levels.Append(galetry).ToArray();
        try
        {
            Set("Terminal style", "Modern");
            _ship.Type("sort none");
            Assert.Contains("The Company and Galetry buy scrap at 80%.", _ship.Screen);
            Set("Terminal style", "Classic");
            _ship.Type("sort none");
            Assert.Contains("The Company and Galetry // Buying at 80%", _ship.Screen);
        }
        finally
        {
            _ship.Round.levels = levels;
            Set("Terminal style", "Modern");
        }
    }

    // Halves round away from zero, and a share that rounds to 0% is left out; the registry writes
    // its multipliers on the monitor to two decimals.
    [Theory]
    [InlineData(1.125f, 0.9f, "+13% VALUE · -10% AMOUNT", "<color=#FFD24D>＄+13%</color> <color=#8CFF8C>▼-10%</color>")]
    [InlineData(1f, 0.875f, "-13% AMOUNT", "MULTIPLIERS: <color=#8CFF8C>▼-12%</color>")]
    [InlineData(1.004f, 1f, "", "MULTIPLIERS: <color=#D8F0F0>none</color>")]
    public void WeatherBonusRounding(float value, float amount, string bonus, string monitor)
    {
        var weathers = WeatherManager.Weathers;
        var rainy = weathers[LevelWeatherType.Rainy];
        // Rainy is swapped for a weather with the case's multipliers. The colour is kept so that
        // only the numbers change. The entry is shared, so it is restored in finally.
        weathers[LevelWeatherType.Rainy] = new Weather("Rainy", "Rain", LevelWeatherType.Rainy, value, amount) { Color = rainy.Color };
        try
        {
            _ship.Type("other");
            _ship.Type("route assurance");
            // 1.125 gives +12.5%, which rounds away from zero to +13%. 0.875 gives -12.5%, which
            // rounds to -13%. 1.004 gives +0.4%, which rounds to 0% and is left out, so there is
            // no SCRAP BONUS.
            if (bonus.Length > 0) Assert.Contains("SCRAP BONUS</color> <color=#FFE28A>" + bonus + "</color>", Seen);
            else Assert.DoesNotContain("SCRAP BONUS", Seen);
            _ship.Type("confirm");
            // The monitor uses the registry's two-decimal multiplier: 0.875 is written as 0.88, so
            // it reads -12%.
            Assert.Contains(monitor, _ship.Round.screenLevelDescription.text);
        }
        finally
        {
            weathers[LevelWeatherType.Rainy] = rainy;
        }
    }

    // With the camera shake row too close to measure by, the rows step down by the default gap.
    [Fact]
    public void SettingsRowsFallBackToTheDefaultGap()
    {
        var menu = new GameObject("Menu", typeof(RectTransform));
        // The rows are only 20 apart (-100 and -120), too close to measure a gap from.
        foreach (var (type, y) in new[] { (SettingsOptionType.MotionBlur, -100f), (SettingsOptionType.CameraShake, -120f) })
        {
            var row = new GameObject(type.ToString(), typeof(RectTransform));
            row.transform.SetParent(menu.transform, false);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0, y);
            row.AddComponent<SettingsOption>().optionType = type;
            row.AddComponent<TMP_Dropdown>();
        }
        menu.AddComponent<MenuManager>();
        // One frame lets the added MenuManager place the plug-in's rows, whose names start with
        // ZenlaVex.
        _ship.Frames(1);
        var ys = menu.transform.Cast<Transform>().Where(t => t.name.StartsWith("ZenlaVex")).Select(t => ((RectTransform)t).anchoredPosition.y).ToArray();
        UnityEngine.Object.DestroyImmediate(menu);
        // The first row still goes at -245. Each later row is 55 lower, which is the default gap,
        // not the measured one.
        Assert.Equal(-245f, ys[0]);
        Assert.All(ys.Zip(ys.Skip(1)), pair => Assert.Equal(-55f, pair.Second - pair.First));
    }
}
