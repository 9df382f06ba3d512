/*
 * Checks how boosts change ore sorters, offices, waste sorters and machines, and how boosts are
 * kept across reloads, blueprint copies and entity removal. Each test gets its world from the
 * BoostTest base and sets a rate through the inspector UI or straight through
 * BoostManager.TrySetBoostRate. It then advances the host clock and compares entity values, UI
 * labels and the saved boosts text. Host.Run takes seconds, and the counts below take ten sim
 * steps to a second.
 */
using System.IO;
using System.Linq;
using Mafi;
using Mafi.Core;
using Mafi.Core.Blueprints;
using Mafi.Core.Buildings.Offices;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.Waste;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Prototypes;
using Xunit;

namespace BoostPP.Tests;

public class BuildingTests : BoostTest
{
    [Fact]
    public void OreSorterGetsCapacityMultipliersAndSortingSpeedBonus()
    {
        LoadWithConfig(("oreSorterMaxBoostPercent", 300), ("oreSorterCapacityMultiplierT1", 150),
            ("oreSorterCapacityMultiplierT2", 200), ("oreSorterSortingSpeedBonus", 80));
        var sorters = Host.World.OfType<OreSortingPlant>().ToArray();
        // Before any boost the T1 sorter already shows 300, which is 200 × 150%, and the T2 one
        // 800, so the capacity multipliers apply at 100% too.
        Assert.Equal(300, sorters[0].Capacity.Value);
        Assert.Equal(800, sorters[1].Capacity.Value);
        BoostFromInspector(sorters[0], 200);
        // bonus 80 over the 100..300 range: 100 * 80 / 200
        Assert.NotNull(FindUi("Sorting boost: +40%"));
        // 200 * 200% * 150%, and 20 * 140%
        Assert.Equal(600, sorters[0].Capacity.Value);
        Assert.Equal(28, sorters[0].SortedPerDuration.Value);
        sorters[0].AddInput(new Quantity(1000));
        Host.Run(10f);
        // 280 sorted in the 10 s run is ten times the boosted 28.
        Assert.Equal(280, sorters[0].TotalSorted.Value);

        // Both sorters keep their boosted and multiplied values after the reload, so the rate is
        // read back from the save.
        Reload();
        sorters = Host.World.OfType<OreSortingPlant>().ToArray();
        Assert.Equal(600, sorters[0].Capacity.Value);
        Assert.Equal(28, sorters[0].SortedPerDuration.Value);
        Assert.Equal(800, sorters[1].Capacity.Value);

        BoostFromInspector(sorters[0], 104);
        // the bonus truncates: 4 * 80 / 200 = 1.6, then 2 * 80 / 200 = 0.8
        Assert.NotNull(FindUi("Sorting boost: +1%"));
        BoostFromInspector(sorters[0], 102);
        Assert.NotNull(FindUi("Sorting boost: +0%"));
    }

    [Fact]
    public void StoragePPCapacityRuleOverridesBoostAndMultiplier()
    {
        // The rule set is static and outlives the test, so finally removes the entry even when an
        // assertion fails.
        StoragePP.StoragePPRules.OreSorterCapacityRules.Add("OreSortingPlantT1");
        try
        {
            LoadWithConfig(("oreSorterCapacityMultiplierT1", 150), ("oreSorterCapacityMultiplierT2", 200));
            var sorters = Host.World.OfType<OreSortingPlant>().ToArray();
            BoostManager.TrySetBoostRate(sorters[0], 200.Percent(), out _);
            // Under the StoragePP rule, the T1 capacity stays at its base 200 despite the 200%
            // boost and the 150% multiplier.
            Assert.Equal(200, sorters[0].Capacity.Value);
            Assert.Equal(800, sorters[1].Capacity.Value);
            // the sorting speed keeps its boost: 20 * (100 + 100 * 50 / 160)%
            Assert.Equal(26, sorters[0].SortedPerDuration.Value);
        }
        finally { StoragePP.StoragePPRules.OreSorterCapacityRules.Remove("OreSortingPlantT1"); }
    }

    [Fact]
    public void BoostedOfficeFinishesRecipesFasterAndScalesFocus()
    {
        LoadWithConfig(("officeFocusScaling", 50));
        var office = One<OfficeBuilding>();
        BoostFromInspector(office, 200);
        Host.Run(3f);
        // Counting starts from the total after the first run, so only recipes finished in the next
        // 10 s are checked.
        int done = office.RecipesCompleted;
        Host.Run(10f);
        // 20-tick recipes in 10 ticks: 10 in 100 sim steps
        Assert.Equal(10, office.RecipesCompleted - done);
        // 4 * (1 + 1.0 * 50%)
        Assert.Equal(6, office.FocusPointsMaxAvailable);
        done = office.RecipesCompleted;
        while (office.RecipesCompleted == done) Host.Frame();
        Assert.Equal(6, office.FocusPointsLastTick);
    }

    [Fact]
    public void BoostedWasteSorterFinishesBatchesFaster()
    {
        var waste = One<WasteSortingPlant>();
        BoostFromInspector(waste, 200);
        Host.Run(3f);
        int done = waste.BatchesRecycled;
        Host.Run(10f);
        // At 200% the waste sorter, like the office, completes 10 batches in the 10 s run.
        Assert.Equal(10, waste.BatchesRecycled - done);
    }

    [Fact]
    public void OfficeAndWasteAbove200PercentGetSeveralExtraStepsPerTick()
    {
        var office = One<OfficeBuilding>();
        var waste = One<WasteSortingPlant>();
        // At 250% a tick can hold more than one extra step; over 200 steps the counts show an
        // average of 2.5 steps per tick.
        BoostManager.TrySetBoostRate(office, 250.Percent(), out _);
        BoostManager.TrySetBoostRate(waste, 250.Percent(), out _);
        Host.Run(3f);
        int offices = office.RecipesCompleted, batches = waste.BatchesRecycled;
        Host.Run(20f);
        // 200 sim steps: 10 twenty-tick cycles at 100%, 2.5 times that at 250%
        Assert.Equal(25, office.RecipesCompleted - offices);
        Assert.Equal(25, waste.BatchesRecycled - batches);
    }

    [Fact]
    public void BlueprintCopyOfBoostedMachineCarriesItsBoost()
    {
        var machines = Host.World.OfType<Machine>().ToArray();
        BoostFromInspector(machines[0], 180);
        BlueprintCopier.CopyPaste(machines[0], machines[1]);
        // The copy gets the same percent in BoostManager, the same SpeedFactor on the entity and
        // its own id=percent line in the boosts file.
        Assert.Equal(180, BoostManager.GetBoostPercent(machines[1].Id));
        Assert.Equal(180.Percent(), machines[1].SpeedFactor);
        Assert.Contains($"{machines[1].Id.Value}=180", BoostsTxt);
    }

    [Fact]
    public void EntriesOfGoneEntitiesAreDropped()
    {
        var machine = One<Machine>();
        BoostFromInspector(machine, 150);
        Host.Entities.RemoveEntity(machine);
        // Removing the entity drops its boost at once: its id reads the default 100 and the boosts
        // file is left empty.
        Assert.Equal(100, BoostManager.GetBoostPercent(machine.Id));
        Assert.Equal("", BoostsTxt.Trim());

        File.WriteAllText(BoostsPath, "99=150");
        Reload();
        // An entry for id 99, which no entity has, survives 19 s after the reload and is gone
        // after 21 s.
        Host.Run(19f);
        Assert.Equal(150, BoostManager.GetBoostPercent(new EntityId(99)));
        Host.Run(2f);
        Assert.Equal(100, BoostManager.GetBoostPercent(new EntityId(99)));
        Assert.Equal("", BoostsTxt.Trim());
    }

    [Fact]
    public void PendingBoostIsAppliedWhenItsEntityRegistersLater()
    {
        // WriteAllText throws when the folder is absent, so the folder is made first.
        Directory.CreateDirectory(Path.GetDirectoryName(BoostsPath)!);
        File.WriteAllText(BoostsPath, "50=200");
        Reload();
        var late = new OreSortingPlant(new EntityId(50), Host.Protos.Get<OreSortingPlantProto>("OreSortingPlantT1"), new Tile3i(500, 0, 0));
        Host.Run(1f);
        Host.Entities.AddEntity(late);
        // The entity joins one second after the reload. Its speed is still the unboosted 20
        // another 1.5 s later, and only a further second brings the pending 200%, so the entry is
        // applied on a later pass rather than when the entity registers.
        Host.Run(1.5f);
        Assert.Equal(20, late.SortedPerDuration.Value);
        Host.Run(1f);
        // 20 * (100 + 100 * 50 / 160)%
        Assert.Equal(26, late.SortedPerDuration.Value);
    }
}
