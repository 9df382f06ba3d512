/*
 * Checks the Boost Manager's Mass Select list: row order under the default and each sort mode,
 * selecting rows, and Reset Selected. Two boosts, a throughput multiplier and two renames are set
 * directly before the manager opens. Names reads the first cell of every row in the list that
 * holds "  Pipe". A reload at the end shows the list opening on Sort: Default again.
 */
using System.Linq;
using BoostPP.Example;
using Mafi;
using Mafi.Core.Entities.Static;
using Mafi.Core.Buildings.Offices;
using Mafi.Core.Factory.Sorters;
using Mafi.Core.Factory.Transports;
using UnityEngine.UIElements;
using Xunit;

namespace BoostPP.Tests;

public class SelectionTests : ManagerTest
{
    /// <summary>
    /// The row list is two levels above the "  Pipe" label, and each row's first child is its
    /// label, trimmed of the two-space indent.
    /// </summary>
    private string Names => string.Join(",", FindUi("  Pipe").parent.parent.Children().Select(r => ((TextElement)r[0]).text.Trim()));

    private static string Text(VisualElement e) => ((TextElement)e).text;

    [Fact]
    public void MassSelectResetsTheSelectedRowsAndSortsInEachOrder()
    {
        BoostManager.TrySetBoostRate((IStaticEntity)Host.World[1], 200.Percent(), out _);
        BoostManager.TrySetBoostRate((IStaticEntity)Host.World[4], 120.Percent(), out _);
        ThroughputBoostPatch.SetMultiplier(Host.World[8], 1.5f);
        BoostRenameStore.SetName(One<OfficeBuilding>().Id.Value, "Alpha office");
        BoostRenameStore.SetName(One<Sorter>().Id.Value, "Zeta sorter");
        OpenManager();
        Click("Mass Select");
        Assert.Equal("Assembly I,Zeta sorter,Alpha office,Assembly I,Connector,Flat conveyor,Lift,Ore sorting plant,Ore sorting plant II,Pipe,Waste sorting plant", Names);
        Click("Sort: Speed");
        Assert.Equal("Alpha office,Assembly I,Assembly I,Connector,Flat conveyor,Lift,Ore sorting plant,Ore sorting plant II,Pipe,Waste sorting plant,Zeta sorter", Names);
        Click("Sort: Name (A-Ö)");
        Assert.Equal("Alpha office,Assembly I,Assembly I,Ore sorting plant,Ore sorting plant II,Waste sorting plant,Flat conveyor,Pipe,Connector,Lift,Zeta sorter", Names);
        Click("Sort: Type");
        Assert.Equal("Assembly I,Assembly I,Ore sorting plant,Ore sorting plant II,Alpha office,Waste sorting plant,Flat conveyor,Pipe,Zeta sorter,Lift,Connector", Names);

        Click("Select All");
        // Select All marks all 11 rows.
        Assert.NotNull(FindUi("11 selected"));
        Click("Deselect All");
        Click("  Zeta sorter");
        // The second row in id order: Assembly I #2.
        Click(FindUi("  Assembly I").parent.parent[1][0]);
        Assert.NotNull(FindUi("2 selected"));
        Click("Reset Selected");
        Assert.NotNull(FindUi("0 selected"));
        // The selected rows were World[1] and World[8]: both read 100 after the reset, including
        // World[8]'s throughput multiplier, while the unselected World[4] keeps its 120.
        Assert.Equal(new[] { 100, 100, 120 }, new[] { 1, 8, 4 }.Select(i => GameHost.BoostPercent(Host.World[i])));
        // The fourth cell of a row shows its percent.
        Assert.Equal("100%", Text(FindUi("  Zeta sorter").parent[3]));

        // The Type sort chosen above does not come back after the reload.
        Reload();
        OpenManager();
        Click("Mass Select");
        Assert.NotNull(FindUi("Sort: Default"));
    }
}
