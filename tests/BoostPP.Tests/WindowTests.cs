using System.Collections.Generic;
using System.Linq;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace BoostPP.Tests;

/// <summary>Opens the Boost Manager from the HUD button as the player does.</summary>
public abstract class ManagerTest : HostTest
{
    private static VisualElement? HudButton(VisualElement e) =>
        UiComponent.OfElement(e) is ButtonIconGlow ? e : e.Children().Select(HudButton).FirstOrDefault(b => b != null);

    protected bool WindowOpen => Find(Ui, "Boost Manager") != null;

    /// <summary>The first shown text field holding the value.</summary>
    protected TextField Field(string value) => Shown(Ui).OfType<TextField>().First(f => f.value == value);

    private static IEnumerable<VisualElement> Shown(VisualElement e) =>
        e.resolvedStyle.display == DisplayStyle.None ? [] : e.Children().SelectMany(Shown).Prepend(e);

    /// <summary>Clicks the field, types over its text and presses Enter.</summary>
    protected void Retype(TextField field, string text)
    {
        Click(field);
        TypeText(new string('\b', field.value.Length) + text);
        PressKey(KeyCode.Return);
    }

    protected void OpenManager()
    {
        if (HudButton(Ui) == null) Host.Run(3f);
        Click(HudButton(Ui)!);
        Assert.True(WindowOpen);
    }
}

public class WindowTests : ManagerTest
{
    [Fact]
    public void HudButtonOpensEscapeClosesAndPinnedWindowStays()
    {
        OpenManager();
        PressKey(KeyCode.Escape);
        Assert.False(WindowOpen);

        OpenManager();
        Click("Pin");
        PressKey(KeyCode.Escape);
        PressKey(KeyCode.Escape);
        Assert.True(WindowOpen);
        Click("Unpin");
        PressKey(KeyCode.Escape);
        Assert.False(WindowOpen);
        Assert.Empty(Host.Escape.Handlers);
    }

    [Fact]
    public void ClosedByItsOwnButtonsTheWindowLeavesNoEscapeHandlerAndOpensAgainWithOneClick()
    {
        OpenManager();
        Click("X");
        Assert.False(WindowOpen);
        Assert.Empty(Host.Escape.Handlers);
        OpenManager();
        Click("Close");
        Assert.False(WindowOpen);
        Assert.Empty(Host.Escape.Handlers);
        OpenManager();
    }

    [Fact]
    public void DraggingTheHeaderMovesTheWindow()
    {
        OpenManager();
        VisualElement title = FindUi("Boost Manager"), root = title.parent.parent;
        Rect before = root.worldBound;
        MoveMouse(title.worldBound.center);
        Input.SetMouseButton(0, true);
        Host.Frame();
        MoveMouse(title.worldBound.center + new Vector2(-120f, 40f));
        Host.Frame();
        Input.SetMouseButton(0, false);
        Host.Frame();
        MoveMouse(new Vector2(10f, 10f));
        Host.Frame();
        Assert.Equal(new Vector2(before.x - 120f, before.y + 40f), root.worldBound.position);
    }
}
