/*
 * Drives the Boost Manager window through simulated player input and checks that it opens, closes,
 * stays when pinned and can be dragged. ManagerTest supplies the helpers: an open check by title
 * lookup, a search over displayed elements, retyping a field, and opening through the HUD button.
 * WindowTests uses these helpers in two scenarios.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace BoostPP.Tests;

/// <summary>Opens the Boost Manager from the HUD button as the player does.</summary>
public abstract class ManagerTest : HostTest
{
    protected bool WindowOpen => Find(Ui, "Boost Manager") != null;

    /// <summary>The first shown text field holding the value.</summary>
    protected TextField Field(string value) => Shown(Ui).OfType<TextField>().First(f => f.value == value);

    /// <summary>
    /// Walks depth-first, parent before children, and skips the whole subtree of a hidden element.
    /// </summary>
    private static IEnumerable<VisualElement> Shown(VisualElement e) =>
        e.resolvedStyle.display == DisplayStyle.None ? [] : e.Children().SelectMany(Shown).Prepend(e);

    /// <summary>Clicks the field, types over its text and presses Enter.</summary>
    protected void Retype(TextField field, string text)
    {
        Click(field);
        // Sends one backspace per existing character, so for "12" it sends two '\b' before the new
        // text.
        TypeText(new string('\b', field.value.Length) + text);
        PressKey(KeyCode.Return);
    }

    protected void OpenManager()
    {
        ClickHudButton();
        Assert.True(WindowOpen);
    }
}

public class WindowTests : ManagerTest
{
    [Fact]
    public void HudButtonOpensEscapeAndItsOwnButtonsCloseAndPinnedWindowStays()
    {
        OpenManager();
        PressKey(KeyCode.Escape);
        Assert.False(WindowOpen);

        OpenManager();
        Click("Pin");
        PressKey(KeyCode.Escape);
        // A second Escape checks that the pinned window ignores repeated presses.
        PressKey(KeyCode.Escape);
        Assert.True(WindowOpen);
        Click("Unpin");
        PressKey(KeyCode.Escape);
        Assert.False(WindowOpen);
        // Closing must leave no escape handler registered.
        Assert.Empty(Host.Escape.Handlers);

        foreach (string close in new[] { "X", "Close" })
        {
            OpenManager();
            Click(close);
            Assert.False(WindowOpen);
            Assert.Empty(Host.Escape.Handlers);
        }
        // Checks that the window can still be opened after the close buttons were used.
        OpenManager();
    }

    [Fact]
    public void DraggingTheHeaderMovesTheWindow()
    {
        OpenManager();
        // Takes the title's grandparent as the element that moves.
        VisualElement title = FindUi("Boost Manager"), root = title.parent.parent;
        Rect before = root.worldBound;
        Vector2 grip = title.worldBound.center;
        MoveMouse(grip);
        Input.SetMouseButton(0, true);
        // Each frame lets the window act on the input set before it, so press, move and release
        // land in separate frames.
        Host.Frame();
        MoveMouse(new Vector2(grip.x - 120f, grip.y + 40f));
        Host.Frame();
        Input.SetMouseButton(0, false);
        Host.Frame();
        // Moves the mouse after release, so a window that is still following the mouse would fail
        // the offset (-120, +40) check.
        MoveMouse(new Vector2(10f, 10f));
        Host.Frame();
        Assert.Equal((before.x - 120f, before.y + 40f), (root.worldBound.x, root.worldBound.y));
    }
}
