// Stand-in for the BaconFixer mod (GUID "baconfixer"): only its plug-in entry, whose version this
// project's plug-in checks. The host may register it with another version.
using BepInEx;

namespace BaconFixer
{
    [BepInPlugin("baconfixer", "BaconFixer", "2.0.0")]
    public class Plugin : BaseUnityPlugin { }
}
