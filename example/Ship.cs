// The example host's part: as the mod loader it registers the other mods' stand-in plug-ins and
// loads ZenlaVex through the chainloader; as the game it builds a ship with a handful of moons, a
// terminal with its screen objects and stock nodes and keywords, a HUD, and the settings menus.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ExampleHost;

/// <summary>
/// Ship plays the game's side for the plug-in. Start sets the loader's folders, screen size and
/// keyboard, loads the plug-ins and then builds the scene. Type, Press and Frames drive it frame by
/// frame. Every object made through Host is remembered, which is how PluginTexts tells the host's
/// texts from the plug-in's own.
/// </summary>
public sealed class Ship
{
    // Every other mod's stand-in plug-in, by the GUID the plug-in checks.
    public static readonly Dictionary<string, Type> Mods = new()
    {
        ["TerminalFormatter"] = typeof(TerminalFormatter.Plugin),
        ["mrov.TerminalUtils"] = typeof(TerminalUtils.Plugin),
        ["mrov.WeatherRegistry"] = typeof(WeatherRegistry.Plugin),
        ["imabatby.lethallevelloader"] = typeof(LethalLevelLoader.Plugin),
        ["baconcards"] = typeof(BaconCards.Plugin),
        ["bacongamerules"] = typeof(BaconGameRules.Plugin),
        ["ShaosilGaming.GeneralImprovements"] = typeof(GeneralImprovements.Plugin),
    };

    /// <summary>
    /// Terminal, Round and Hud are assigned once, by Build and its helpers, and are read afterwards
    /// by Program's Show and by the input methods.
    /// </summary>
    public Terminal Terminal { get; private set; }
    public StartOfRound Round { get; private set; }
    public HUDManager Hud { get; private set; }
    public SelectableLevel[] Levels => Round.levels;
    /// <summary>
    /// Holds every GameObject created through Host, Rect or Text. IsHost tests only a text's own
    /// object, not its parents, so a plug-in text placed under a host object still counts as the
    /// plug-in's.
    /// </summary>
    private readonly HashSet<GameObject> _hostObjects = new();
    /// <summary>
    /// The menu made by the last OpenSettings call; the next call destroys it before building a new
    /// one.
    /// </summary>
    private GameObject _menu;

    // As the loader: the folder holds config/ and plugins/; the mods named in without are left
    // out, and a BaconFixer entry of the given version is added when one is asked for.
    public static Ship Start(string folder, IEnumerable<string> without = null, Version baconFixer = null)
    {
        // The paths are set before the first LoadPlugin below, so every plug-in loaded in this
        // method sees these folders.
        Paths.ConfigPath = Path.Combine(folder, "config");
        Paths.PluginPath = Path.Combine(folder, "plugins");
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Paths.PluginPath);
        // The screen is fixed at 1920×1080 for every run.
        UnityEngine.Screen.height = 1080;
        UnityEngine.Screen.width = 1920;
        // A new Keyboard.current is made on each Start; Press reads its keys from it.
        Keyboard.current = new Keyboard();
        var manager = new GameObject("BepInEx_Manager");
        // Names are compared ignoring case, so "--without terminalformatter" skips the
        // TerminalFormatter entry. A name that matches no key in Mods has no effect.
        var skip = new HashSet<string>(without ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // When a version is given, the BaconFixer entry is loaded before any other plug-in and
        // receives that version.
        if (baconFixer != null) Chainloader.LoadPlugin(typeof(BaconFixer.Plugin), manager, baconFixer);
        foreach (var mod in Mods.Where(m => !skip.Contains(m.Key)))
            Chainloader.LoadPlugin(mod.Value, manager);
        // ZenlaVex is loaded after every other entry, so they are already registered when it
        // loads.
        Chainloader.LoadPlugin(typeof(ZenlaVex.Plugin), manager);
        var ship = new Ship();
        ship.Build();
        // Two frames run before the terminal is entered and five after, so the scene's components
        // have updated before the first Show.
        ship.Frames(2);
        ship.Terminal.BeginUsingTerminal();
        ship.Frames(5);
        return ship;
    }

    // A moon: name, asset name, price, weather, risk, scrap and clock values.
    private static readonly (string Planet, string Asset, int Price, LevelWeatherType Weather, string Risk, int MinScrap, int MaxScrap, bool HasTime, float Speed)[] Moons =
    {
        ("71 Gordion", "CompanyBuildingLevel", 0, LevelWeatherType.None, "Safe", 0, 0, false, 1f),
        ("41 Experimentation", "ExperimentationLevel", 0, LevelWeatherType.None, "B", 8, 11, true, 1.2f),
        ("220 Assurance", "AssuranceLevel", 0, LevelWeatherType.Rainy, "D", 13, 16, true, 1f),
        ("56 Vow", "VowLevel", 0, LevelWeatherType.Foggy, "C", 12, 15, true, 1.1f),
        ("21 Offense", "OffenseLevel", 0, LevelWeatherType.Stormy, "B", 14, 17, true, 1f),
        ("85 Rend", "RendLevel", 550, LevelWeatherType.None, "A", 18, 23, true, 0.9f),
        ("8 Titan", "TitanLevel", 700, LevelWeatherType.Eclipsed, "S+", 28, 32, true, 0.8f),
    };

    private void Build()
    {
        // The first three items have prices and serve as store goods (BuildTerminal takes them
        // with Take(3)). The last three have value ranges and serve as scrap (the moons take them
        // with Skip(3)).
        var items = new[] { Item("Flashlight", 15, 0, 0), Item("Shovel", 30, 0, 0), Item("Pro-flashlight", 25, 0, 0), Item("Large axle", 0, 30, 60), Item("Gold bar", 0, 100, 210), Item("Toy robot", 0, 56, 90) };
        // Eyeless dog, at index 4, is used only as the outside enemy. The inside lists take at
        // most four enemies, so they never reach it.
        var enemies = new[] { "Bracken", "Thumper", "Hoarding bug", "Snare flea", "Eyeless dog" }.Select(n => { var e = ScriptableObject.CreateInstance<EnemyType>(); e.enemyName = n; e.name = n; return e; }).ToArray();
        var levels = Moons.Select((m, i) =>
        {
            var l = ScriptableObject.CreateInstance<SelectableLevel>();
            // levelID equals the moon's index in Moons, which lets Nodes look up the price with
            // Moons[level.levelID].
            l.name = m.Asset; l.PlanetName = m.Planet; l.levelID = i; l.currentWeather = m.Weather; l.riskLevel = m.Risk;
            l.minScrap = m.MinScrap; l.maxScrap = m.MaxScrap; l.planetHasTime = m.HasTime; l.DaySpeedMultiplier = m.Speed;
            // Only the Company moon, index 0, spawns no enemies or scrap and gets no spawn lists.
            l.spawnEnemiesAndScrap = i != 0;
            l.LevelDescription = i == 0 ? "POPULATION: None\nCONDITIONS: The Company building" : $"POPULATION: Abandoned\nCONDITIONS: Risk {m.Risk}";
            if (i != 0)
            {
                // Rarity is 10 + 20k + i. On Assurance (i = 2) this gives Large axle 12, Gold bar
                // 32 and Toy robot 52.
                l.spawnableScrap = items.Skip(3).Select((it, k) => new SpawnableItemWithRarity { spawnableItem = it, rarity = 10 + 20 * k + i }).ToList();
                // The moon's index decides how many enemies it gets, 2 + i % 3: Experimentation
                // has 3, Assurance 4 and Vow 2. Rarity is 40 − 10k + i, so on Experimentation
                // Bracken is 41, Thumper 31 and Hoarding bug 21.
                l.Enemies = enemies.Take(2 + i % 3).Select((e, k) => new SpawnableEnemyWithRarity { enemyType = e, rarity = 40 - 10 * k + i }).ToList();
                // The outside rarity grows by 5 per index, so Titan (i = 6) has 30.
                l.OutsideEnemies = new() { new SpawnableEnemyWithRarity { enemyType = enemies[4], rarity = i * 5 } };
            }
            return l;
        }).ToArray();

        // Interiors with their rarity on each moon but the Company, as LethalLevelLoader holds them.
        foreach (var (dungeon, rarity, step) in new[] { ("Facility", 300, 0), ("Mansion", 20, 40), ("Mineshaft", 0, 25) })
        {
            var flow = new LethalLevelLoader.ExtendedDungeonFlow(dungeon);
            // Each moon is keyed by the second word of its name, such as "Rend". Facility has
            // rarity 300 everywhere because its step is 0. Mansion on Vow (i = 3) is 20 + 40·3 =
            // 140. Mineshaft on Titan is 25·6 = 150.
            for (int i = 1; i < Moons.Length; i++) flow.LevelRarities[Moons[i].Planet.Split(' ')[1]] = rarity + step * i;
            LethalLevelLoader.PatchedContent.ExtendedDungeonFlows.Add(flow);
        }

        // BaconCards puts the paid moons in its first tier.
        BaconCards.Moons.Tiers["Rend"] = BaconCards.Moons.Tiers["Titan"] = 1;

        // One Systems object holds StartOfRound, TimeOfDay and GameNetworkManager together.
        var manager = Host(new GameObject("Systems"));
        Round = manager.AddComponent<StartOfRound>();
        manager.AddComponent<TimeOfDay>();
        manager.AddComponent<GameNetworkManager>();
        Round.levels = levels;
        // The ship starts in orbit over Experimentation, levels[1], not over the Company.
        Round.currentLevel = levels[1];
        Round.companyBuyingRate = 0.8f;
        // The description starts empty, and Show prints the monitor section only after something
        // writes to it.
        Round.screenLevelDescription = Text(manager.transform, "MapScreenDescription", "");

        BuildHud();
        BuildTerminal(levels, items);
    }

    private void BuildTerminal(SelectableLevel[] levels, Item[] items)
    {
        var go = Host(new GameObject("Terminal"));
        // The canvas is a child of the terminal object, with an 800×600 size that matches the
        // render texture made below.
        var canvasObj = Host(new GameObject("Canvas", typeof(RectTransform)));
        canvasObj.transform.SetParent(go.transform, false);
        var canvasRect = (RectTransform)canvasObj.transform;
        canvasRect.sizeDelta = new Vector2(800, 600);
        var canvas = canvasObj.AddComponent<Canvas>();
        // Rect makes each child fill its parent, so every screen element covers the whole canvas
        // unless it is moved.
        var main = Rect(canvasObj.transform, "MainContainer");
        Rect(main, "BlackCover").gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.9f);
        var scroll = Rect(main, "Scroll View");
        var input = Rect(scroll, "InputField (TMP)").gameObject.AddComponent<TMP_InputField>();
        input.textComponent = Text(input.transform, "Text", "");
        // The size 20 and this green are what Show prints as the terminal's text look, so any
        // change to them shows in the output.
        input.textComponent.fontSize = 20f;
        input.textComponent.color = new Color(0.03f, 0.9f, 0.25f);
        input.placeholder = Text(input.transform, "Placeholder", "");
        var broadcast = Rect(main, "CodeBroadcastAnim");
        Rect(broadcast, "Image").gameObject.AddComponent<Image>().color = new Color(0.1f, 0.4f, 0.1f);
        Rect(broadcast, "Icon").gameObject.AddComponent<Image>().color = new Color(0.1f, 1f, 0.3f);
        Text(broadcast, "Text (TMP)", "");
        var plate = Rect(main, "TopRightPlate");
        plate.gameObject.AddComponent<Image>().color = new Color(0.05f, 0.3f, 0.1f);
        var bar = Rect(main, "Scrollbar Vertical").gameObject.AddComponent<Scrollbar>();
        bar.gameObject.AddComponent<Image>().color = new Color(0.05f, 0.3f, 0.1f);
        bar.handleRect = Rect(bar.transform, "Handle");
        bar.handleRect.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.6f, 0.2f);

        // The Terminal component is added only after its screen objects exist, and its fields are
        // filled in straight after.
        Terminal = go.AddComponent<Terminal>();
        Terminal.screenText = input;
        Terminal.topRightText = Text(plate, "TopRightText", "$60");
        Terminal.scrollBarVertical = bar;
        Terminal.terminalUIScreen = canvas;
        Terminal.terminalImage = Rect(main, "ImageUI").gameObject.AddComponent<RawImage>();
        Terminal.terminalLight = go.AddComponent<Light>();
        Terminal.terminalLight.color = new Color(0.4f, 1f, 0.5f);
        Terminal.playerScreenTexHighRes = new RenderTexture(800, 600, 24);
        Terminal.groupCredits = 1200;
        // The moons catalogue leaves out the Company. The sale percentages line up with the first
        // three items by index, so the Shovel sells at 80.
        Terminal.moonsCatalogueList = levels.Skip(1).ToArray();
        Terminal.buyableItemsList = items.Take(3).ToArray();
        Terminal.itemSalesPercentages = new[] { 100, 80, 100 };
        Terminal.terminalNodes = Nodes(levels);
    }

    /// <summary>
    /// Builds the terminal's keywords and nodes. Word registers every keyword it creates, so
    /// allKeywords holds the verbs, the moon nouns and the menu words alike.
    /// </summary>
    private static TerminalNodesList Nodes(SelectableLevel[] levels)
    {
        var keywords = new List<TerminalKeyword>();
        TerminalKeyword Word(string word, bool verb = false, TerminalNode result = null)
        {
            var k = ScriptableObject.CreateInstance<TerminalKeyword>();
            k.word = word; k.name = word; k.isVerb = verb; k.specialKeywordResult = result;
            keywords.Add(k);
            return k;
        }
        var route = Word("route", true);
        var info = Word("info", true);
        var confirm = Word("confirm");
        var deny = Word("deny");
        // A single cancelled node serves as the DENY result for every moon.
        var cancelled = Node("CancelRoute", "You have cancelled the order.\n\n");
        var routeNouns = new List<CompatibleNoun>();
        var infoNouns = new List<CompatibleNoun>();
        foreach (var level in levels)
        {
            // "85 Rend" gives "Rend", which is used for the node names, and "rend", which is used
            // as the noun the player types.
            string moon = level.PlanetName.Split(' ')[1];
            // The price comes from the Moons table, so Rend costs 550 and Titan 700, while every
            // other moon costs 0.
            int price = Moons[level.levelID].Price;
            var confirmed = Node(moon + "Route", $"Routing autopilot to {level.PlanetName}.\nYour new balance is [playerCredits].\n\nPlease enjoy your flight.\n\n");
            confirmed.buyRerouteToMoon = level.levelID;
            confirmed.itemCost = price;
            // The ask node carries the same price as the confirmed node, and its CONFIRM and DENY
            // options lead to the confirmed and cancelled nodes.
            var ask = Node(moon + "RouteConfirm", $"The cost to route to {level.PlanetName} is [totalCost]. It is currently [currentPlanetTime] on this moon.\n\nPlease CONFIRM or DENY.\n\n");
            ask.buyRerouteToMoon = -2;
            ask.displayPlanetInfo = level.levelID;
            ask.itemCost = price;
            ask.terminalOptions = new[] { new CompatibleNoun { noun = confirm, result = confirmed }, new CompatibleNoun { noun = deny, result = cancelled } };
            // The same noun object goes into both the route list and the info list, so "rend"
            // works after either verb.
            var noun = Word(moon.ToLowerInvariant());
            noun.defaultVerb = route;
            routeNouns.Add(new CompatibleNoun { noun = noun, result = ask });
            var about = Node(moon + "Info", $"{level.PlanetName}\n----------------------\n\n{level.LevelDescription}\n\n");
            about.displayPlanetInfo = level.levelID;
            infoNouns.Add(new CompatibleNoun { noun = noun, result = about });
        }
        route.compatibleNouns = routeNouns.ToArray();
        info.compatibleNouns = infoNouns.ToArray();
        // The catalogue lists every moon but the Company, one line each, for example "* Rend
        // [planetTime]".
        Word("moons", result: Node("MoonsCatalogue", "Welcome to the exomoons catalogue.\nTo route the autopilot to a moon, use the word ROUTE.\nTo learn about any moon, use INFO.\n____________________________\n\n* The Company building   //   Buying at [companyBuyingPercent].\n\n"
            + string.Concat(levels.Skip(1).Select(l => $"* {l.PlanetName.Split(' ')[1]} [planetTime]\n")) + "\n"));
        Word("store", result: Node("BuyList", "Welcome to the Company store.\nUse words BUY and INFO on any item.\nOrder items in bulk by typing a number.\n____________________________\n[buyableItemsList]\n\n"));
        var monitor = Node("ViewInsideShipCam1", "\n\n");
        // The monitor node is the only node given a display texture, 32×32.
        monitor.displayTexture = new Texture2D(32, 32);
        Word("view", true).compatibleNouns = new[] { new CompatibleNoun { noun = Word("monitor"), result = monitor } };
        Word("other", result: Node("OtherCommands", "Other commands:\n\n>VIEW MONITOR\nTo toggle on AND off the main monitor's map cam\n\n>SWITCH [Player name]\nTo switch view to a player on the main monitor\n\n>PING [Radar booster name]\nTo make a radar booster play a noise.\n\n"));
        var list = ScriptableObject.CreateInstance<TerminalNodesList>();
        list.allKeywords = keywords.ToArray();
        // These three nodes, in this order, are the only special nodes.
        list.specialNodes = new()
        {
            Node("Start", "Welcome to the FORTUNE-9 OS\n\nType \"Help\" for a list of commands.\n\n"),
            Node("ParserError", "[There was no action supplied with the word.]\n\n"),
            Node("NotEnoughCredits", "You do not have enough credits to go to this moon.\n\n"),
        };
        return list;
    }

    private static TerminalNode Node(string name, string text)
    {
        var n = ScriptableObject.CreateInstance<TerminalNode>();
        // Every node clears the text shown before it.
        n.name = name; n.displayText = text; n.clearPreviousText = true;
        return n;
    }

    private static Item Item(string name, int price, int min, int max)
    {
        var i = ScriptableObject.CreateInstance<Item>();
        // name and itemName are both set to the given name, and price becomes creditsWorth.
        i.name = name; i.itemName = name; i.creditsWorth = price; i.minValue = min; i.maxValue = max;
        return i;
    }

    private void BuildHud()
    {
        var go = Host(new GameObject("HUD", typeof(RectTransform)));
        Hud = go.AddComponent<HUDManager>();
        // Each HUD element gets its own CanvasGroup on a child that fills the HUD. Show prints the
        // Clock's alpha from it.
        HUDElement Element(string name) => new() { canvasGroup = Rect(go.transform, name).gameObject.AddComponent<CanvasGroup>() };
        Hud.PlayerInfo = Element("PlayerInfo");
        Hud.Inventory = Element("Inventory");
        Hud.Tooltips = Element("Tooltips");
        Hud.Clock = Element("Clock");
        Hud.Compass = Element("Compass");
        Hud.InstabilityCounter = Element("InstabilityCounter");
        Hud.weightCounter = Text(go.transform, "WeightCounter", "0 lb");
        Hud.PTTIcon = Rect(go.transform, "PTTIcon").gameObject.AddComponent<Image>();
        Hud.controlTipLines = new[] { Text(go.transform, "ControlTip1", "Quit terminal : [TAB]") };
    }

    // The settings list of a menu: a motion blur row (with its caption "Label2" and a dropdown) and
    // a camera shake row below it; then the menu starts, as the game's does.
    public GameObject OpenSettings(bool pauseMenu)
    {
        // The game shows one menu at a time, so the one open before goes.
        UnityEngine.Object.DestroyImmediate(_menu);
        var menu = _menu = Host(new GameObject(pauseMenu ? "QuickMenu" : "MenuContainer", typeof(RectTransform)));
        var list = Rect(menu.transform, "SettingsPanel");
        // The two rows sit at y −100 and −160, so Camera shake is 60 units below Motion blur.
        foreach (var (type, caption, y) in new[] { (SettingsOptionType.MotionBlur, "Motion blur:", -100f), (SettingsOptionType.CameraShake, "Camera shake:", -160f) })
        {
            var row = Rect(list, type.ToString());
            row.anchoredPosition = new Vector2(0, y);
            // Each row's option type is set before the menu manager is added at the end of the
            // method.
            row.gameObject.AddComponent<SettingsOption>().optionType = type;
            Text(row, "Label2", caption);
            var dropdown = row.gameObject.AddComponent<TMP_Dropdown>();
            dropdown.AddOptions(new List<string> { "On", "Off" });
        }
        // The manager is added after the rows exist, and one frame then runs before the menu is
        // returned.
        if (pauseMenu) menu.AddComponent<QuickMenuManager>(); else menu.AddComponent<MenuManager>();
        Frames(1);
        return menu;
    }

    /// <summary>
    /// Gives one line per child of SettingsPanel, for example "Motion blur: [On, Off] = On  (y
    /// -100)".
    /// </summary>
    public static IEnumerable<string> SettingsRows(GameObject menu) =>
        menu.transform.Find("SettingsPanel").Cast<Transform>().Select(row =>
        {
            var dropdown = row.GetComponent<TMP_Dropdown>();
            var label = row.Find("Label2")?.GetComponent<TMP_Text>()?.text;
            return $"{label} [{string.Join(", ", dropdown.options.Select(o => o.text))}] = {dropdown.options[dropdown.value].text}  (y {((RectTransform)row).anchoredPosition.y})";
        });

    // A player's pick in the row whose caption starts with the given words.
    public static bool Pick(GameObject menu, string caption, string option)
    {
        foreach (Transform row in menu.transform.Find("SettingsPanel"))
        {
            // The first row whose caption starts with the given text, ignoring case, is used:
            // "motion" selects Motion blur. Rows without a Label2 text are skipped.
            if (row.Find("Label2")?.GetComponent<TMP_Text>()?.text.StartsWith(caption, StringComparison.OrdinalIgnoreCase) != true) continue;
            var dropdown = row.GetComponent<TMP_Dropdown>();
            // The option is matched ignoring case: "off" finds index 1.
            int i = dropdown.options.FindIndex(o => string.Equals(o.text, option, StringComparison.OrdinalIgnoreCase));
            // If the matching row lacks the option, the method returns false without trying later
            // rows.
            if (i < 0) return false;
            dropdown.value = i;
            return true;
        }
        return false;
    }

    // A line typed into the terminal (one frame for the typing), then submitted unless told not to.
    public void Type(string line, bool submit = true)
    {
        // The text is appended to what the screen already holds. One frame runs before the submit
        // and ten run after it.
        Terminal.screenText.text += line;
        Frames(1);
        if (submit) Terminal.OnSubmit();
        Frames(10);
    }

    // A key held for one frame; Enter also submits and Backspace deletes a typed letter.
    public void Press(string key)
    {
        var kb = Keyboard.current;
        // Any other key name throws, and Program's loop does not catch it.
        var control = key switch
        {
            "up" => kb.upArrowKey, "down" => kb.downArrowKey, "left" => kb.leftArrowKey, "right" => kb.rightArrowKey,
            "pgup" => kb.pageUpKey, "pgdn" => kb.pageDownKey, "backspace" => kb.backspaceKey, "enter" => kb.enterKey,
            _ => throw new ArgumentException("no key " + key),
        };
        control.Press();
        // The last character is removed only while Terminal.textAdded is above zero; otherwise the
        // screen text is left as it is.
        if (key == "backspace" && Terminal.textAdded > 0) Terminal.screenText.text = Terminal.screenText.text[..^1];
        if (key == "enter") Terminal.OnSubmit();
        Frames(10);
    }

    public void Frames(int count)
    {
        // Each frame advances 0.05 s, so Frames(10) moves time on by 0.5 s and a submitted Type by
        // 0.55 s.
        for (int i = 0; i < count; i++) PlayerLoop.RunFrame(0.05f);
    }

    // Every active, visible text that the plug-in's own objects show.
    public IEnumerable<string> PluginTexts() =>
        UnityEngine.Object.FindObjectsOfType<TMP_Text>()
            .Where(t => !IsHost(t.transform) && !string.IsNullOrWhiteSpace(t.text) && Visible(t.transform))
            .Select(t => t.text);

    public string Screen => Terminal.screenText.text;

    private bool IsHost(Transform t) => _hostObjects.Contains(t.gameObject);

    /// <summary>
    /// Walks from the text up through its parents. Any CanvasGroup with alpha at or below 0.01
    /// hides the text; active state is not checked.
    /// </summary>
    private static bool Visible(Transform t)
    {
        for (; t != null; t = t.parent)
            if (t.GetComponent<CanvasGroup>() is { } g && g.alpha <= 0.01f) return false;
        return true;
    }

    private GameObject Host(GameObject go) { _hostObjects.Add(go); return go; }

    private RectTransform Rect(Transform parent, string name)
    {
        var go = Host(new GameObject(name, typeof(RectTransform)));
        go.transform.SetParent(parent, false);
        var r = (RectTransform)go.transform;
        // Stretched anchors with a zero sizeDelta make the new rect fill its parent exactly.
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.sizeDelta = Vector2.zero;
        return r;
    }

    private TextMeshProUGUI Text(Transform parent, string name, string text)
    {
        var t = Rect(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }
}
