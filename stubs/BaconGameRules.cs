// Stand-in for the BaconGameRules mod (GUID "bacongamerules"): the game setup's scrap value and scrap
// amount factors, which the host or a test sets. Only what this project's plug-in reads.
using BepInEx;

namespace BaconGameRules
{
    [BepInPlugin("bacongamerules", "BaconGameRules", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }

    public static class GameSetup
    {
        public static float ScrapValue { get; set; } = 1f;
        public static float ScrapAmount { get; set; } = 1f;
    }
}
