using System.IO;
using BoostPP.Example;
using Xunit;

namespace BoostPP.Tests;

public class LoadingTests
{
    [Fact]
    public void ConfigIsCreatedWhenMissingAndKeptWhenPresent()
    {
        string modDir = TestSupport.NewModDir();
        var host = GameHost.Load(modDir, "Loading");
        string config = Path.Combine(modDir, "config.json");
        Assert.Contains("\"maxBoostPercent\"", File.ReadAllText(config));
        Assert.Equal(260, BoostPPMod.MaxBoostPercent);
        host.Unload();

        File.WriteAllText(config, "{ \"maxBoostPercent\": { \"default\": 400, \"is_integer\": true, \"min\": 100, \"max\": 1000 } }");
        host = GameHost.Load(modDir, "Loading");
        Assert.Contains("400", File.ReadAllText(config));
        Assert.Equal(400, BoostPPMod.MaxBoostPercent);
        host.Unload();
    }
}
