/*
 * Boosts belts, sorters, lifts and connectors from the inspector and measures the simulation:
 * products delivered or passed, power drawn, and that each value survives a reload. Deliver offers
 * a belt one product per 0.1 s sim step and counts the deliveries. Passers fetches the three
 * pass-through entities from the world each time, since a reload replaces them. The last test
 * types an inspector comment and checks it is kept per save.
 */
using System.IO;
using System.Linq;
using Mafi;
using Mafi.Core.Factory.Lifts;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Sorters;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Ports;
using UnityEngine.UIElements;
using Xunit;

namespace BoostPP.Tests;

public class TransportTests : BoostTest
{
    private Transport Belt => One<Transport>();

    /// <summary>Offers the belt one product before each of the sim steps; returns the products delivered.</summary>
    private int Deliver(Transport belt, int steps)
    {
        int before = belt.ProductsDelivered;
        for (int i = 0; i < steps; i++)
        {
            ((IEntityWithPorts)belt).ReceiveAsMuchAsFromPort(new Quantity(1));
            Host.Run(0.1f);
        }
        // ProductsDelivered is a running total, so the count is the difference across the steps.
        return belt.ProductsDelivered - before;
    }

    private (Sorter, Lift, MiniZipper) Passers() => (One<Sorter>(), One<Lift>(), One<MiniZipper>());

    private static TextField? CommentBox(VisualElement root) =>
        root is TextField f && f.textEdition.placeholder == "Comment..." ? f
        : root.Children().Select(CommentBox).FirstOrDefault(c => c != null);

    [Fact]
    public void BeltAt200PercentMovesFasterHoldsMoreDrawsScaledPowerAndComesBackAfterReload()
    {
        BoostFromInspector(Belt, 200);
        // The speed is stored as a multiplier, so 200% is written as "=2".
        Assert.Contains($"{Belt.Id.Value}=2", File.ReadAllText(Path.Combine(TestSupport.SaveDir(SaveName), "transport_speeds.txt")));
        // 40 waypoints: at 100% a product enters every 5 ticks and leaves after 20 (17 in 100 ticks); at 200% with spacing 8
        // (inventory ramp) every 2 ticks, leaving after 10
        Assert.Equal(46, Deliver(Belt, 100));
        // 4 kW for 4 tiles, times 1 + 1.0 * 3.85 (TransportEnergyScaling 385), times 1 + 2 * 25 / 100 (inventory +25%)
        Assert.Equal(29, Belt.PowerRequired.Value);

        Reload();
        Assert.Equal(200, Example.GameHost.BoostPercent(Belt));
        // Spacing 8 over 40 waypoints gives 5 product slots, also after reload.
        Assert.Equal(5, Belt.Trajectory.MaxProducts);
        Assert.Equal(46, Deliver(Belt, 100));
        Assert.Equal(29, Belt.PowerRequired.Value);

        // The busy belt's demand follows a boost change at once.
        BoostFromInspector(Belt, 250);
        // By the same formula: 4 * (1 + 1.5 * 3.85) * (1 + 2 * 100 / 100) = 81.3, so 81, the
        // inventory bonus being at its full 100 past 244%.
        Assert.Equal((81, 81), (Belt.PowerRequired.Value, Belt.ElectricityConsumer.PowerDemanded.Value));
    }

    [Fact]
    public void SorterLiftAndConnectorAt150PercentPassOneAndAHalfTimesAlsoAfterReload()
    {
        var (s, l, z) = Passers();
        BoostFromInspector(s, 150); BoostFromInspector(l, 150); BoostFromInspector(z, 150);
        for (int round = 0; round < 2; round++)
        {
            // Round 0 checks the boost just set; round 1 checks that it came back from the save's
            // files.
            if (round == 1) Reload();
            var (sorter, lift, zipper) = Passers();
            // 1000 items is far more than the 60 expected, so input never limits the count.
            sorter.AddInput(1000); lift.AddInput(1000); zipper.AddInput(1000);
            Host.Run(1f);
            // 10 sim steps at 4 * 1.5 = 6 per tick
            Assert.Equal((60, 60, 60), (sorter.ProductsPassed, lift.ProductsPassed, zipper.ProductsPassed));
        }
    }

    [Fact]
    public void InspectorCommentIsKeptPerSave()
    {
        var machine = One<Machine>();
        ClickEntity(machine);
        Click(CommentBox(Ui)!);
        TypeText("check belts: 2");
        Reload();
        ClickEntity(One<Machine>());
        Assert.Equal("check belts: 2", CommentBox(Ui)!.value);

        Reload("Other " + SaveName);
        ClickEntity(One<Machine>());
        // The other save has no comment for this entity, so the box is empty.
        Assert.Equal("", CommentBox(Ui)!.value);
    }
}
