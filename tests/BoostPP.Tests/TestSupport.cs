using System;
using System.IO;
using System.Runtime.CompilerServices;
using BoostPP.Example;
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
}
