/*
 * Each test starts the example host in a fresh game folder, types only "other", and reads the
 * printed log: the plug-in loads and logs version 1.3.0 alone and beside BaconFixer 2.1.0, but
 * stays off beside BaconFixer 1.4.0.
 */
using Xunit;

namespace ZenlaVex.Tests;

public class PluginTests
{
    [Fact]
    public void LoadsAndLogsItsVersion()
    {
        string output = Host.Run("other");
        Assert.Contains("[Info   :ZenlaVex] ZenlaVex 1.3.0 loaded", output);
        Assert.DoesNotContain("failed", output);
    }

    [Fact]
    public void StaysOffBesideAnOldBaconFixer()
    {
        string output = Host.Run("other", "--baconfixer 1.4.0");
        Assert.Contains("BaconFixer 1.4.0 already has these terminal extras, so ZenlaVex stays off", output);
        Assert.DoesNotContain("ZenlaVex 1.3.0 loaded", output);
        Assert.DoesNotContain(">SORT BONUS", output);
    }

    [Fact]
    public void LoadsBesideBaconFixer2()
    {
        Assert.Contains("ZenlaVex 1.3.0 loaded", Host.Run("other", "--baconfixer 2.1.0"));
    }
}
