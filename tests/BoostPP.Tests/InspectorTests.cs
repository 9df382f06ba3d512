/*
 * Drives Boost++ boosts through the building inspector as a player would, then checks the mod's
 * stored percent, the save's boosts.txt and how fast the simulated machines run. BoostTest holds
 * the player actions: Inspect centres the camera over an entity and clicks it, and
 * BoostFromInspector clicks the current percent label, types a number and presses Enter. The tests
 * then reload the save to see the value come back, and reset it with Default or drag the bar to
 * set it another way.
 */
using System.IO;
using System.Linq;
using BoostPP.Example;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using UnityEngine;
using Xunit;

namespace BoostPP.Tests;

/// <summary>Helpers for boosting buildings as the player does, with a known config.</summary>
public abstract class BoostTest : HostTest
{
    protected string BoostsPath => Path.Combine(TestSupport.SaveDir(SaveName), "boosts.txt");

    protected string BoostsTxt => File.ReadAllText(BoostsPath);

    /// <summary>Pans the camera over the entity and clicks it, which opens its inspector.</summary>
    protected void Inspect(IEntity entity)
    {
        Tile3i tile = ((IStaticEntity)entity).CenterTile;
        // The camera sits 100 units above the tile at twice its X and Y, the same tile-to-world
        // scale ClickEntity uses, so the entity is on screen before the click.
        Camera.main.transform.position = new Vector3(tile.X * 2f, 100f, tile.Y * 2f);
        ClickEntity(entity);
    }

    /// <summary>Types the percent into the inspector's Boost++ panel and presses Enter.</summary>
    protected void BoostFromInspector(IEntity entity, int pct)
    {
        Inspect(entity);
        // The label shows the entity's current percent, e.g. "100%" before any boost; clicking it
        // opens the entry that TypeText fills.
        Click($"{GameHost.BoostPercent(entity)}%");
        TypeText(pct.ToString());
        PressKey(KeyCode.Return);
    }
}

public class InspectorTests : BoostTest
{
    [Fact]
    public void TypedPercentBoostsMachineAndComesBackAfterReload()
    {
        var machines = Host.World.OfType<Machine>().ToArray();
        // 999 is above the default MaxBoostPercent of 260, so the typed value is clamped to 260
        // rather than refused.
        BoostFromInspector(machines[0], 999);
        Assert.NotNull(FindUi("Boost++"));
        Assert.Equal(260, BoostManager.GetBoostPercent(machines[0].Id));
        Assert.NotNull(FindUi("260%"));
        Assert.Contains($"{machines[0].Id.Value}=260", BoostsTxt);

        int boosted = machines[0].RecipesCompleted, plain = machines[1].RecipesCompleted;
        // machines[1] stays unboosted as the baseline over the same 10 seconds.
        Host.Run(10f);
        // 100 sim steps of 10-tick recipes: 26 at 260% (25 when the float progress falls just short), 10 at 100%
        Assert.InRange(machines[0].RecipesCompleted - boosted, 25, 26);
        Assert.Equal(10, machines[1].RecipesCompleted - plain);

        Reload();
        var machine = One<Machine>();
        Assert.Equal(260.Percent(), machine.SpeedFactor);
        Inspect(machine);
        Assert.NotNull(FindUi("260%"));
        Click("Default");
        Assert.Equal(100, BoostManager.GetBoostPercent(machine.Id));
        Assert.Equal(100.Percent(), machine.SpeedFactor);
        Assert.NotNull(FindUi("100%"));
        // After Default the id's line is gone from boosts.txt entirely rather than written as 100.
        Assert.DoesNotContain($"{machine.Id.Value}=", BoostsTxt);
    }

    [Fact]
    public void DraggingTheBarSetsThePercentOnRelease()
    {
        var machine = One<Machine>();
        Inspect(machine);
        // The track is reached from the percent label: two levels up, then the first child, whose
        // worldBound is in UI coordinates.
        Rect bar = FindUi("100%").parent.parent.Children().First().worldBound;
        MoveMouse(new Vector2(bar.x + bar.width / 4, bar.center.y));
        Input.SetMouseButton(0, true);
        Host.Frame();
        // a quarter of the 100..260 range
        Assert.NotNull(FindUi("140%"));
        MoveMouse(new Vector2(bar.x + bar.width * 3 / 4, bar.center.y));
        Host.Frame();
        // Three quarters of the width gives 100 + 0.75 * 160 = 220.
        Assert.NotNull(FindUi("220%"));
        // While the button is held the label follows the drag, but the stored boost stays at 100
        // until release.
        Assert.Equal(100, BoostManager.GetBoostPercent(machine.Id));
        Input.SetMouseButton(0, false);
        Host.Frame();
        Assert.Equal(220, BoostManager.GetBoostPercent(machine.Id));
        Assert.Equal(220.Percent(), machine.SpeedFactor);
    }
}
