using System.IO;
using System.Linq;
using Xunit;

namespace BoostPP.Tests;

public class SettingsTabTests : HostTest
{
    private string Config => Path.Combine(ModDir, "config.json");

    private void OpenSettings()
    {
        ClickHudButton();
        Click("Settings");
    }

    private static int Saved(string key) => BoostPPMod.StaticConfig!.GetInt(key);

    [Fact]
    public void SaveResetBackupAndRestoreWriteTheConfigAndTheLiveValues()
    {
        LoadWithConfig(("officeFocusScaling", 150));
        OpenSettings();
        // The first "Max Boost %" slider (machines) runs 100..1000: the middle of its track is 550.
        Click(FindUi("Max Boost %").parent[1]);
        Assert.NotNull(FindUi("550"));
        Click("SAVE SETTINGS");
        Assert.Contains("\"maxBoostPercent\": { \"default\": 550,", File.ReadAllText(Config));
        Assert.Equal(550, Saved("maxBoostPercent"));
        Assert.Equal(260, BoostPPMod.MaxBoostPercent);
        Reload();
        Assert.Equal(550, BoostPPMod.MaxBoostPercent);

        OpenSettings();
        Click("Backup Settings");
        Assert.NotNull(FindUi("Backed up to settings-backup.json"));
        string backup = File.ReadAllText(Config);
        Assert.Equal(backup, File.ReadAllText(Path.Combine(ModDir, "settings-backup.json")));

        Click("Reset all to Default");
        Click("SAVE SETTINGS");
        foreach (var (key, def) in TestConfig.Keys.Where(k => k.Key is not ("oreSorterCapacityMultiplier" or "beltInventoryBonus")))
            Assert.Equal(def, Saved(key));
        Assert.Contains("\"officeFocusScaling\": { \"default\": 120,", File.ReadAllText(Config));

        Click("Restore Settings");
        Assert.NotNull(FindUi("Restored. Save game → Main menu → Load save to apply."));
        Assert.Equal(backup, File.ReadAllText(Config));
        Assert.Equal(550, Saved("maxBoostPercent"));
        Assert.Equal(150, Saved("officeFocusScaling"));
        Reload();
        Assert.Equal((550, 150), (BoostPPMod.MaxBoostPercent, BoostPPMod.OfficeFocusScaling));
    }
}
