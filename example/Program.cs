// The example host: loads the plug-in as the mod loader would and lets a player type into the ship's
// terminal. Arguments: [folder] [--without GUID,GUID] [--baconfixer VERSION]. Each line read is typed
// and submitted; <type TEXT> types TEXT without submitting it; <up> <down> <left> <right> <pgup> <pgdn> <backspace> <enter> press a key for one
// frame; <quit> and <use> leave and use the terminal again; <settings> and <pause> open a settings
// menu, and <pick Caption=Option> picks an option in its row.
using System;
using System.IO;
using System.Linq;
using ExampleHost;

string folder = Path.Combine(AppContext.BaseDirectory, "game");
string[] without = null;
Version baconFixer = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--without") without = args[++i].Split(',');
    else if (args[i] == "--baconfixer") baconFixer = Version.Parse(args[++i]);
    else folder = args[i];
}

var ship = Ship.Start(folder, without, baconFixer);
UnityEngine.GameObject menu = null;
Show();
string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    string word = line.Trim('<', '>', ' ');
    if (line.StartsWith("<pick "))
    {
        var parts = word.Substring(5).Split('=');
        Console.WriteLine(menu != null && Ship.Pick(menu, parts[0].Trim(), parts[1].Trim()) ? "picked" : "no such row or option");
    }
    else if (line.StartsWith("<type ")) ship.Type(word.Substring(5), submit: false);
    else if (line is "<settings>" or "<pause>") menu = ship.OpenSettings(line == "<pause>");
    else if (line == "<quit>") ship.Terminal.QuitTerminal();
    else if (line == "<use>") ship.Terminal.BeginUsingTerminal();
    else if (line.StartsWith("<") && line.EndsWith(">")) ship.Press(word);
    else ship.Type(line);
    ship.Frames(2);
    Show();
}

void Show()
{
    Console.WriteLine("---- terminal ----");
    Console.WriteLine(ship.Screen.Trim('\n'));
    foreach (var text in ship.PluginTexts()) Console.WriteLine("---- plug-in ----\n" + text);
    if (menu != null) foreach (var row in Ship.SettingsRows(menu)) Console.WriteLine("[row] " + row);
    if (ship.Round.screenLevelDescription.text.Length > 0) Console.WriteLine("---- monitor ----\n" + ship.Round.screenLevelDescription.text);
    var tex = ship.Terminal.playerScreenTexHighRes;
    var look = ship.Terminal.screenText.textComponent;
    Console.WriteLine($"---- texture {tex.width}x{tex.height}, text #{UnityEngine.ColorUtility.ToHtmlStringRGB(look.color)} {look.fontStyle} {look.fontSize:0.#}, HUD alpha {ship.Hud.Clock.canvasGroup.alpha:0.00}, credits {ship.Terminal.groupCredits}, orbiting {ship.Round.currentLevel.PlanetName} ----");
}
