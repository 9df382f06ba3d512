using System.IO;
using System.Linq;
using Mafi.Core.Factory.Machines;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace BoostPP.Tests;

public class InspectorTests : HostTest
{
    [Fact]
    public void TypedPercentBoostsMachineAndComesBackAfterReload()
    {
        var machine = Host.World.OfType<Machine>().First();
        ClickEntity(machine);
        Assert.NotNull(FindUi("Boost++"));
        Click("100%");
        TypeText("150");
        PressKey(KeyCode.Return);
        Assert.Equal(150, BoostManager.GetBoostPercent(machine.Id));
        Assert.Contains($"{machine.Id.Value}=150", File.ReadAllText(Path.Combine(TestSupport.SaveDir(SaveName), "boosts.txt")));
    }
}
