/*
 * Uses the Boost Manager's Settings tab to move two sliders, then save, back up, reset and
 * restore, checking config.json, the saved config values and the live BoostPPMod settings at each
 * step. Saving changes the file and the values Saved reads, but the live MaxBoostPercent stays at
 * its load-time 260 until Reload. Restore likewise writes the backup back and needs a reload to
 * take effect.
 */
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

    /// <summary>
    /// Reads the mod's config object, which SAVE SETTINGS updates, not the live setting.
    /// </summary>
    private static int Saved(string key) => BoostPPMod.StaticConfig!.GetInt(key);

    [Fact]
    public void SaveResetBackupAndRestoreWriteTheConfigAndTheLiveValues()
    {
        // The config.json the mod created on this fresh install.
        OpenSettings();
        // The first "Max Boost %" slider (machines) runs 100..1000: the middle of its track is 550.
        Click(FindUi("Max Boost %").parent[1]);
        Assert.NotNull(FindUi("550"));
        // The office focus slider runs 0..400.
        Click(FindUi("Focus Output Scaling %").parent[1]);
        Click("SAVE SETTINGS");
        Assert.Contains("\"maxBoostPercent\": { \"default\": 550,", File.ReadAllText(Config));
        Assert.Equal((550, 200), (Saved("maxBoostPercent"), Saved("officeFocusScaling")));
        Assert.Equal(260, BoostPPMod.MaxBoostPercent);
        Reload();
        Assert.Equal((550, 200), (BoostPPMod.MaxBoostPercent, BoostPPMod.OfficeFocusScaling));

        OpenSettings();
        Click("Backup Settings");
        Assert.NotNull(FindUi("Backed up to settings-backup.json"));
        // The backup must be a byte-for-byte copy of the config.json just saved.
        string backup = File.ReadAllText(Config);
        Assert.Equal(backup, File.ReadAllText(Path.Combine(ModDir, "settings-backup.json")));

        Click("Reset all to Default");
        Click("SAVE SETTINGS");
        // Reset followed by save puts every key back to its TestConfig default.
        foreach (var (key, def) in TestConfig.Keys)
            Assert.Equal(def, Saved(key));
        Assert.Contains("\"officeFocusScaling\": { \"default\": 120,", File.ReadAllText(Config));

        Click("Restore Settings");
        Assert.NotNull(FindUi("Restored. Save game → Main menu → Load save to apply."));
        // Restore copies the backup over config.json and refreshes the saved values; the live ones
        // change only with the following Reload.
        Assert.Equal(backup, File.ReadAllText(Config));
        Assert.Equal(550, Saved("maxBoostPercent"));
        Assert.Equal(200, Saved("officeFocusScaling"));
        Reload();
        Assert.Equal((550, 200), (BoostPPMod.MaxBoostPercent, BoostPPMod.OfficeFocusScaling));
    }
}
