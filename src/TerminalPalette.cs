using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZenlaVex;

// The colors the terminal's text is drawn in.
internal sealed class TerminalPalette
{
    internal Color Text, Dark, Background, Light;
    /// <summary>
    /// These hex strings go straight into &lt;color=…&gt; tags, so each must be a value TextMeshPro
    /// reads.
    /// </summary>
    internal string Heading = "#FFFFFF"; // headings, sections and commands
    internal string Money = "#FFD24D";   // prices
    internal string Good = "#8CFF8C";    // sales
    internal string Info = "#6BD9FF";    // other details, like owned counts
    internal string Time = "#C9A6FF";
    internal string Danger = "#FF6B6B";
}
