using System;
using System.IO;
using System.Runtime.CompilerServices;
using BoostPP.Example;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Unity;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoostPP.Tests;

internal static class TestSupport
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "boostpp-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>The mod's stores keep their folder in static fields: point ApplicationData at a temporary folder first.</summary>
    [ModuleInitializer]
    internal static void PointConfigHome()
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }

    public static string NewModDir() => Path.Combine(Root, "mod-" + Guid.NewGuid().ToString("N"));

    public static string SaveDir(string saveName) => Path.Combine(Root, "config", "Captain of Industry", "Mods", "boost-plus-plus", "Saved Settings", saveName);
}

/// <summary>Loads the mod in a fresh world for each test and unloads it afterwards.</summary>
public abstract class HostTest : IDisposable
{
    protected readonly string ModDir = TestSupport.NewModDir();
    protected readonly string SaveName = "Save " + Guid.NewGuid().ToString("N").Substring(0, 8);
    protected GameHost Host;

    protected HostTest() { Host = GameHost.Load(ModDir, SaveName); }

    /// <summary>Leaves the save and loads it again, as the player would.</summary>
    protected void Reload()
    {
        Host.Unload();
        Host = GameHost.Load(ModDir, SaveName);
    }

    public void Dispose() => Host.Unload();

    protected VisualElement Ui => Host.UiRoot.RootElement;

    /// <summary>The first shown element under root whose text is the given one, or null.</summary>
    protected static VisualElement? Find(VisualElement root, string text)
    {
        if (root.resolvedStyle.display == DisplayStyle.None) return null;
        if ((root is TextField f ? f.value : (root as TextElement)?.text) == text) return root;
        foreach (VisualElement child in root.Children())
            if (Find(child, text) is VisualElement found) return found;
        return null;
    }

    protected VisualElement FindUi(string text) => Find(Ui, text) ?? throw new Xunit.Sdk.XunitException($"No '{text}' in:\n{UiDump.Dump(Ui)}");

    /// <summary>Moves the mouse to a point in UI coordinates (top-left origin).</summary>
    protected static void MoveMouse(Vector2 uiPoint) => Input.SetMousePosition(new Vector2(uiPoint.x, Screen.height - uiPoint.y));

    /// <summary>Presses and releases the left mouse button where the mouse is, a frame each.</summary>
    protected void ClickMouse()
    {
        Input.SetMouseButton(0, true);
        Host.Frame();
        Input.SetMouseButton(0, false);
        Host.Frame();
    }

    /// <summary>Clicks the middle of a laid-out element.</summary>
    protected void Click(VisualElement element)
    {
        Host.Frame();
        MoveMouse(element.worldBound.center);
        ClickMouse();
    }

    protected void Click(string text) => Click(FindUi(text));

    /// <summary>Clicks an entity in the world: the mouse goes to where the camera shows its centre tile.</summary>
    protected void ClickEntity(IEntity entity)
    {
        Tile3i tile = ((IStaticEntity)entity).CenterTile;
        Vector3 screen = Camera.main.WorldToScreenPoint(new Vector3(tile.X * 2f, tile.Z * 2f, tile.Y * 2f));
        Input.SetMousePosition(new Vector2(screen.x, screen.y));
        ClickMouse();
    }

    protected void PressKey(KeyCode key)
    {
        Input.SetKey(key, true);
        Host.Frame();
        Input.SetKey(key, false);
        Host.Frame();
    }

    protected void TypeText(string text)
    {
        Input.TypeText(text);
        Host.Frame();
    }
}
