using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BoostPP.Example;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Unity;
using Mafi.Unity.UiToolkit.Component;
using ButtonIconGlow = Mafi.Unity.UiToolkit.Library.ButtonIconGlow;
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

    public static string SaveDir(string saveName) => Path.Combine(BoostManager.BaseConfigDir, saveName);
}

/// <summary>Loads the mod in a fresh world for each test and unloads it afterwards.</summary>
public abstract class HostTest : IDisposable
{
    protected readonly string ModDir = TestSupport.NewModDir();
    protected readonly string SaveName = "Save " + Guid.NewGuid().ToString("N").Substring(0, 8);
    protected GameHost Host;

    protected HostTest()
    {
        // The mod's settings are static: every test starts from the config.json the mod creates, all the defaults.
        Host = GameHost.Load(ModDir, SaveName);
    }

    /// <summary>Leaves the save and loads it (or another save) again, as the player would.</summary>
    protected void Reload(string? saveName = null)
    {
        Host.Unload();
        Host = GameHost.Load(ModDir, saveName ?? SaveName);
    }

    /// <summary>Loads the save again with a config.json of every key: the defaults with the given values.</summary>
    protected void LoadWithConfig(params (string Key, int? Value)[] values)
    {
        TestConfig.Write(ModDir, values);
        Reload();
    }

    protected T One<T>() => Host.World.OfType<T>().First();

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

    /// <summary>Waits for the mod's deferred HUD button (2.5 s) if not there yet and clicks it, as the player opens the Boost Manager.</summary>
    protected void ClickHudButton()
    {
        if (HudButton(Ui) == null) Host.Run(3f);
        Click(HudButton(Ui) ?? throw new Xunit.Sdk.XunitException("No HUD button in:\n" + UiDump.Dump(Ui)));
    }

    private static VisualElement? HudButton(VisualElement e) =>
        UiComponent.OfElement(e) is ButtonIconGlow ? e : e.Children().Select(HudButton).FirstOrDefault(b => b != null);
}

/// <summary>Writes the mod's config.json with every key BoostPPMod reads (in its read order) at its default;
/// the given values replace defaults, a null value leaves the key out.</summary>
internal static class TestConfig
{
    public static readonly (string Key, int Default)[] Keys =
    {
        ("maxBoostPercent", 260), ("workerScaling", 285), ("energyScaling", 330), ("maintenanceScaling", 300),
        ("transportEnergyScaling", 385), ("computingScaling", 185), ("officeMaxBoostPercent", 260),
        ("officeComputingScaling", 80), ("officeWorkerScaling", 220), ("officeEnergyScaling", 260),
        ("officeMaintenanceScaling", 200), ("officeFocusScaling", 120), ("oreSorterMaxBoostPercent", 260),
        ("oreSorterWorkerScaling", 285), ("oreSorterEnergyScaling", 330), ("oreSorterMaintenanceScaling", 300),
        ("oreSorterCapacityMultiplier", 100), ("oreSorterCapacityMultiplierT1", 100), ("oreSorterCapacityMultiplierT2", 100),
        ("oreSorterSortingSpeedBonus", 50), ("beltInventoryBonus", 100), ("wasteMaxBoostPercent", 260),
        ("wasteWorkerScaling", 285), ("wasteEnergyScaling", 330), ("wasteMaintenanceScaling", 300),
    };

    public static void Write(string modDir, params (string Key, int? Value)[] values)
    {
        Directory.CreateDirectory(modDir);
        var entries = new System.Collections.Generic.List<string>();
        foreach (var (key, def) in Keys)
        {
            int? v = def;
            foreach (var (k, given) in values) if (k == key) v = given;
            if (v != null) entries.Add($"  \"{key}\": {{ \"default\": {v}, \"is_integer\": true }}");
        }
        File.WriteAllText(Path.Combine(modDir, "config.json"), "{\n" + string.Join(",\n", entries) + "\n}");
    }
}
