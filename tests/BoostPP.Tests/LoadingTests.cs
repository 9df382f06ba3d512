/*
 * Loads the mod with hand-written config.json files and checks each parsed setting against the
 * BoostPPMod static property of the same name. Load writes a config into a fresh mod folder
 * through TestConfig and loads and unloads the mod once; AssertSettings then expects every key at
 * its default unless it is given a changed value. The tests cover creating a missing config,
 * keeping one that exists, range checks on out-of-range values, and a missing key that cuts the
 * reads short. Since the settings are static, a value stays from one load to the next unless a
 * later load sets it, which the missing-key test relies on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BoostPP.Example;
using Xunit;

namespace BoostPP.Tests;

public class LoadingTests
{
    /// <summary>Each key's live value: the BoostPPMod property of the same name (the single capacity key has none).</summary>
    private static readonly Dictionary<string, Func<int>> Settings = TestConfig.Keys.Where(k => k.Key != "oreSorterCapacityMultiplier")
        .ToDictionary(k => k.Key, k => (Func<int>)(() => (int)typeof(BoostPPMod).GetProperty(char.ToUpper(k.Key[0]) + k.Key[1..])!.GetValue(null)!));

    /// <summary>
    /// Keys the loader takes with no range check: the range test gives them 0 or -50 and expects
    /// those values kept.
    /// </summary>
    private static readonly string[] Unchecked = { "workerScaling", "energyScaling", "maintenanceScaling", "transportEnergyScaling",
        "officeWorkerScaling", "officeEnergyScaling", "officeMaintenanceScaling", "oreSorterWorkerScaling", "oreSorterEnergyScaling",
        "oreSorterMaintenanceScaling", "wasteWorkerScaling", "wasteEnergyScaling", "wasteMaintenanceScaling" };

    /// <summary>Loads the mod once with a config of every key at its default but the given ones.</summary>
    private static void Load(params (string Key, int? Value)[] values)
    {
        string modDir = TestSupport.NewModDir();
        TestConfig.Write(modDir, values);
        // The returned host is unloaded at once; only the static settings it leaves behind are
        // checked.
        GameHost.Load(modDir, "Loading").Unload();
    }

    private static int Default(string key) => TestConfig.Keys.First(k => k.Key == key).Default;

    /// <summary>Every setting holds its default but the given ones.</summary>
    private static void AssertSettings(params (string Key, int Value)[] changed)
    {
        foreach (var (key, get) in Settings)
        {
            // A key listed in changed expects its given value, any other key its TestConfig
            // default.
            int expected = changed.Any(c => c.Key == key) ? changed.First(c => c.Key == key).Value : Default(key);
            // get() is called again only to put the live value into the failure message.
            Assert.True(expected == get(), $"{key}: expected {expected}, got {get()}");
        }
    }

    [Fact]
    public void ConfigIsCreatedWhenMissingAndKeptWhenPresent()
    {
        // Starting with a default load puts every setting back to its default, whatever an earlier
        // test left in the statics.
        Load();
        string modDir = TestSupport.NewModDir();
        var host = GameHost.Load(modDir, "Loading");
        string config = Path.Combine(modDir, "config.json");
        // Every key the mod reads, in its order, at its default.
        Assert.Equal(TestConfig.Keys.Select(k => $"{k.Key}={k.Default}"),
            Regex.Matches(File.ReadAllText(config), "\"(\\w+)\": \\{ \"default\": (\\d+)").Select(m => $"{m.Groups[1]}={m.Groups[2]}"));
        AssertSettings();
        host.Unload();

        // A config holding only maxBoostPercent at 400 keeps its 400 on load, and every other
        // setting still reads its default.
        File.WriteAllText(config, "{ \"maxBoostPercent\": { \"default\": 400, \"is_integer\": true, \"min\": 100, \"max\": 1000 } }");
        host = GameHost.Load(modDir, "Loading");
        Assert.Contains("400", File.ReadAllText(config));
        AssertSettings(("maxBoostPercent", 400));
        host.Unload();

        // One changed key from each group: machine, office, ore sorter T1, belt inventory and
        // waste.
        var values = new (string, int)[] { ("maxBoostPercent", 500), ("workerScaling", 150), ("officeFocusScaling", 0),
            ("oreSorterCapacityMultiplierT1", 300), ("beltInventoryBonus", 40), ("wasteMaintenanceScaling", 90) };
        Load(values.Select(v => (v.Item1, (int?)v.Item2)).ToArray());
        AssertSettings(values);
    }

    [Fact]
    public void RangeCheckedKeysRefuseOutOfRangeTakeTheirBoundsAndTheSingleCapacityKeySetsT2()
    {
        Load();
        // Even-indexed unchecked keys get 0, odd-indexed ones -50.
        var taken = Unchecked.Select((k, i) => (k, i % 2 == 0 ? 0 : -50)).ToArray();
        // 99 and -1 sit one below each checked key's lower bound, and 49 one below the sorting
        // bonus's; every one is refused, so those keys keep the defaults the first Load set.
        Load(taken.Select(t => (t.k, (int?)t.Item2)).Concat(new (string, int?)[] {
            ("maxBoostPercent", 99), ("computingScaling", -1), ("officeMaxBoostPercent", 99), ("officeComputingScaling", -1),
            ("officeFocusScaling", -1), ("oreSorterMaxBoostPercent", 99), ("oreSorterCapacityMultiplier", 99),
            ("oreSorterCapacityMultiplierT1", 99), ("oreSorterCapacityMultiplierT2", 99), ("oreSorterSortingSpeedBonus", 49),
            ("beltInventoryBonus", -1), ("wasteMaxBoostPercent", 99) }).ToArray());
        AssertSettings(taken);

        // One above each upper bound: 1001 for the max boost keys, 501 for the capacity and
        // sorting keys, 101 for belt inventory; all are refused, and the unchecked keys go back to
        // the defaults this config writes.
        Load(("maxBoostPercent", 1001), ("officeMaxBoostPercent", 1001), ("oreSorterMaxBoostPercent", 1001),
            ("oreSorterCapacityMultiplier", 501), ("oreSorterCapacityMultiplierT1", 501), ("oreSorterCapacityMultiplierT2", 501),
            ("oreSorterSortingSpeedBonus", 501), ("beltInventoryBonus", 101), ("wasteMaxBoostPercent", 1001));
        AssertSettings();

        // T2 comes after the single capacity key in read order, so its own 500 replaces the 200
        // the capacity key sets.
        Load(("maxBoostPercent", 1000), ("computingScaling", 5000), ("officeMaxBoostPercent", 1000), ("officeComputingScaling", 5000),
            ("officeFocusScaling", 5000), ("oreSorterMaxBoostPercent", 1000), ("oreSorterCapacityMultiplier", 200),
            ("oreSorterCapacityMultiplierT1", 500), ("oreSorterCapacityMultiplierT2", 500), ("oreSorterSortingSpeedBonus", 500),
            ("beltInventoryBonus", 0), ("wasteMaxBoostPercent", 1000));
        AssertSettings(("maxBoostPercent", 1000), ("computingScaling", 5000), ("officeMaxBoostPercent", 1000),
            ("officeComputingScaling", 5000), ("officeFocusScaling", 5000), ("oreSorterMaxBoostPercent", 1000),
            ("oreSorterCapacityMultiplierT1", 500), ("oreSorterCapacityMultiplierT2", 500), ("oreSorterSortingSpeedBonus", 500),
            ("beltInventoryBonus", 0), ("wasteMaxBoostPercent", 1000));

        // Each lower bound differs from the value just loaded, so a refused bound would show.
        Load(("maxBoostPercent", 100), ("computingScaling", 0), ("officeMaxBoostPercent", 100), ("officeComputingScaling", 0),
            ("officeFocusScaling", 0), ("oreSorterMaxBoostPercent", 100), ("oreSorterCapacityMultiplier", 300),
            ("oreSorterCapacityMultiplierT2", 99), ("wasteMaxBoostPercent", 100));
        // T2's 99 is refused, so T2 keeps the 300 the single capacity key gave it.
        AssertSettings(("maxBoostPercent", 100), ("computingScaling", 0), ("officeMaxBoostPercent", 100),
            ("officeComputingScaling", 0), ("officeFocusScaling", 0), ("oreSorterMaxBoostPercent", 100),
            ("oreSorterCapacityMultiplierT2", 300), ("wasteMaxBoostPercent", 100));
    }

    [Fact]
    public void AMissingKeyStopsTheReadsAndLaterKeysKeepTheirValues()
    {
        Load();
        // Every key goes 10 above its default except beltInventoryBonus, whose default 100 is its
        // upper bound (101 is refused), so it takes 90.
        var raised = TestConfig.Keys.Select(k => (k.Key, k.Key == "beltInventoryBonus" ? 90 : k.Default + 10)).ToArray();
        int missing = Array.FindIndex(raised, k => k.Key == "officeFocusScaling");
        // officeFocusScaling is left out of the file: keys before it take their raised values, and
        // it and every later key keep the defaults from the first Load.
        Load(raised.Select((k, i) => (k.Key, i == missing ? null : (int?)k.Item2)).ToArray());
        AssertSettings(raised.Take(missing).ToArray());
    }
}
