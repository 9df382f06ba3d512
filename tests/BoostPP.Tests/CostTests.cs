/*
 * Checks that a boost scales a machine's power, workers, maintenance and computing by the
 * configured scalings, how each result is rounded, and that going back to Default restores the
 * base values.
 */
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Offices;
using Mafi.Core.Factory.Machines;
using Xunit;

namespace BoostPP.Tests;

public class CostTests : BoostTest
{
    private static double Maintenance(Machine m) => m.MaintenanceCosts.MaintenancePerMonth.Value.ToDouble();

    [Fact]
    public void BoostedMachineCostsFollowTheScalings()
    {
        LoadWithConfig(("workerScaling", 75), ("energyScaling", 150), ("maintenanceScaling", 350), ("computingScaling", 250));
        var machine = One<Machine>();
        BoostFromInspector(machine, 150);
        // 100 kW * (1 + 0.5 * 1.5), ceil(4 * 1.375) workers, 2 * round(2.75) a month, (int)(2 * 2.25) computing
        Assert.Equal(175, machine.ElectricityConsumer.PowerDemanded.Value);
        Assert.Equal(6, Host.Workers.GetWorkersAssigned(machine));
        Assert.Equal(6, machine.Maintenance.Costs.MaintenancePerMonth.Value.ToDouble());
        Assert.Equal(12, machine.Maintenance.Status.MaintenancePointsMax.ToDouble());
        Assert.Equal(4, machine.ComputingConsumer.ComputingDemanded.Value);

        // The inspector's Default button brings each cost back to its unboosted value.
        Click("Default");
        Assert.Equal(100, machine.ElectricityConsumer.PowerDemanded.Value);
        Assert.Equal(4, Host.Workers.GetWorkersAssigned(machine));
        Assert.Equal(2, machine.Maintenance.Costs.MaintenancePerMonth.Value.ToDouble());
        Assert.Equal(2, machine.ComputingConsumer.ComputingDemanded.Value);
    }

    [Fact]
    public void CostMultiplierRounding()
    {
        LoadWithConfig(("workerScaling", 75), ("maintenanceScaling", 350), ("officeWorkerScaling", 0));
        var machine = One<Machine>();
        // Only the part above 100% is scaled: at 110% the workers factor is 1 + 0.1 × 0.75.
        BoostManager.TrySetBoostRate(machine, 110.Percent(), out _);
        // workers ceil(4 * 1.075); maintenance factor round(1.35) = 1
        Assert.Equal(5, machine.WorkersNeeded);
        Assert.Equal(2, Maintenance(machine));
        BoostManager.TrySetBoostRate(machine, 120.Percent(), out _);
        // round(1.7) = 2
        Assert.Equal(4, Maintenance(machine));

        // A proto with no workers still needs one once boosted to 150%, although 0 times any
        // factor is 0.
        var idle = new Machine(new EntityId(50), new MachineProto("Idle", "Idle", workers: 0), new Tile3i(500, 0, 0));
        Host.Entities.AddEntity(idle);
        BoostManager.TrySetBoostRate(idle, 150.Percent(), out _);
        Assert.Equal(1, idle.WorkersNeeded);

        // The office count is taken under officeWorkerScaling 0 from the config loaded above.
        var office = One<OfficeBuilding>();
        BoostManager.TrySetBoostRate(office, 200.Percent(), out _);
        Assert.Equal(10, office.WorkersNeeded);
    }
}
