using System;
using System.IO;
using BoostPP.Example;
using Mafi.Core.Entities;
using Mafi.Unity;

// Stands in for the game loading the mod: args are the mod folder and the save name.
string modDir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "boost-plus-plus-mod");
string saveName = args.Length > 1 ? args[1] : "Example save";
bool hadConfig = File.Exists(Path.Combine(modDir, "config.json"));
var host = GameHost.Load(modDir, saveName);
Console.WriteLine(hadConfig ? "config.json kept" : "config.json created in " + modDir);
host.Run(3f);
Console.WriteLine("HUD row: " + UiDump.Dump(host.UiRoot.RootElement).Replace("\n", " | "));
foreach (IEntity e in host.World)
    Console.WriteLine($"{e.Id.Value,3}  {e.GetType().Name,-18} {GameHost.Name(e),-22} {GameHost.BoostPercent(e)}%");
host.Unload();
