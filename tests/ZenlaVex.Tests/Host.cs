using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using ExampleHost;
using Xunit;

namespace ZenlaVex.Tests;

// Runs the example host as a player would: a fresh game folder, the given lines typed in, and
// everything it printed read back.
public static class Host
{
    public static string Run(string lines, string args = "", Action<string> prepare = null)
    {
        string folder = Directory.CreateTempSubdirectory("zenlavex").FullName;
        prepare?.Invoke(folder);
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "ExampleHost.dll")}\" \"{folder}\" {args}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var host = Process.Start(start);
        host.StandardInput.Write(lines.Replace("\r", "") + "\n");
        host.StandardInput.Close();
        var error = host.StandardError.ReadToEndAsync();
        string output = host.StandardOutput.ReadToEnd();
        Assert.True(host.WaitForExit(60_000), "the host didn't end");
        return output + error.Result;
    }

    // The part of a run printed after the given typed line.
    public static string After(this string output, string line) => output[(output.LastIndexOf("> " + line + "\n", StringComparison.Ordinal) + 1)..];

    // The config folder of a run, for a setting written before the start.
    public static void Config(string folder, string text)
    {
        Directory.CreateDirectory(Path.Combine(folder, "config"));
        File.WriteAllText(Path.Combine(folder, "config", "zenlavex.cfg"), text);
    }
}

// One ship in this test process, with every other mod loaded, for the tests that call the plug-in's
// APIs or the other mods directly. The plug-in patches the game once per process, so there is one.
public sealed class ShipFixture
{
    public Ship Ship { get; }
    public string Folder { get; }
    public StringWriter Log { get; } = new();

    public ShipFixture()
    {
        Folder = Directory.CreateTempSubdirectory("zenlavex").FullName;
        ManualLogSource.Output = Log;
        Ship = Ship.Start(Folder);
    }

    // What the player sees: the terminal's text and the plug-in's own texts.
    public string Seen => Ship.Screen + "\n" + string.Join("\n", Ship.PluginTexts());
}

[CollectionDefinition("ship")]
public sealed class ShipCollection : ICollectionFixture<ShipFixture> { }
