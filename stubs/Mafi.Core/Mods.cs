// Stand-in for the host game's mod loading, mod config, save manager and default prototypes
// (Mafi.Core assembly). Not the game's code: written from the calls the mod in src/ makes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Mafi.Collections;
using Mafi.Core.Buildings.Offices;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.Waste;
using Mafi.Core.Factory.Lifts;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Sorters;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Mods
{
    public interface IConfig { }

    public sealed class ModManifest
    {
        public string RootDirectoryPath { get; }
        public ModManifest(string rootDirectoryPath) { RootDirectoryPath = rootDirectoryPath; }
    }

    /// <summary>A mod. The stand-in host calls the mod's own members directly, so only what the
    /// stand-in itself reads through the interface is declared.</summary>
    /// <summary>What the host calls on a mod: prototypes, dependencies, then initialization.</summary>
    public interface IMod
    {
        string Name { get; }
        int Version { get; }
        bool IsUiOnly { get; }
        Option<IConfig> ModConfig { get; set; }
        ModManifest Manifest { get; }
        ModJsonConfig JsonConfig { get; }
        void RegisterPrototypes(ProtoRegistrator registrator);
        void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded);
        void EarlyInit(DependencyResolver resolver);
        void Initialize(DependencyResolver resolver, bool gameWasLoaded);
        void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues);
    }

    /// <summary>The mod's config.json: each key an object with "default", "min" and "max" (other
    /// fields are not used). Values live in memory; the file is only read.</summary>
    public sealed class ModJsonConfig
    {
        private sealed class Entry
        {
            public double Value, Min = double.MinValue, Max = double.MaxValue;
        }

        private readonly Dictionary<string, Entry> m_entries = new();

        public ModJsonConfig(IMod mod)
        {
            string path = Path.Combine(mod.Manifest.RootDirectoryPath, "config.json");
            if (!File.Exists(path)) return;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                {
                    if (p.Value.ValueKind != JsonValueKind.Object || !p.Value.TryGetProperty("default", out JsonElement def)) continue;
                    var e = new Entry { Value = def.GetDouble() };
                    if (p.Value.TryGetProperty("min", out JsonElement min)) e.Min = min.GetDouble();
                    if (p.Value.TryGetProperty("max", out JsonElement max)) e.Max = max.GetDouble();
                    m_entries[p.Name] = e;
                }
            }
            catch (Exception ex) { Log.Error($"Failed to read '{path}': {ex.Message}"); }
        }

        /// <summary>The key's value; throws for a key that is not in the config.</summary>
        public int GetInt(string key) =>
            m_entries.TryGetValue(key, out Entry e) ? (int)Math.Round(e.Value) : throw new KeyNotFoundException($"Config key '{key}' not found.");

        /// <summary>Changes the value in memory when the key exists and the value is within min and max.</summary>
        public bool TrySetValue(string key, int value, out string error)
        {
            if (!m_entries.TryGetValue(key, out Entry e)) { error = $"Unknown config key '{key}'."; return false; }
            if (value < e.Min || value > e.Max) { error = $"Value {value} of '{key}' is outside [{e.Min}, {e.Max}]."; return false; }
            e.Value = value;
            error = "";
            return true;
        }
    }
}

namespace Mafi.Core.SaveGame
{
    public interface ISaveManager
    {
        string GameName { get; }
    }

    /// <summary>Stand-in: the name of the save being played.</summary>
    public sealed class SaveManager : ISaveManager
    {
        public string GameName { get; set; }
        public SaveManager(string gameName) { GameName = gameName; }
    }
}

namespace Mafi.Core.Prototypes
{
    /// <summary>Stand-in: the prototypes a fresh <see cref="ProtosDb"/> holds.</summary>
    public static class DefaultProtos
    {
        public static IEnumerable<Proto> All() => new Proto[]
        {
            new MachineProto("AssemblyT1", "Assembly I"),
            new OreSortingPlantProto("OreSortingPlantT1", "Ore sorting plant", quantityPerDuration: 20, bufferCapacity: 200, electricityKw: 80, workers: 4, maintenancePerMonth: 2),
            new OreSortingPlantProto("OreSortingPlantT2", "Ore sorting plant II", quantityPerDuration: 40, bufferCapacity: 400, electricityKw: 160, workers: 6, maintenancePerMonth: 4),
            new OfficeBuildingProto("OfficeT1", "Office"),
            new WasteSortingPlantProto("WasteSortingPlant", "Waste sorting plant"),
            new TransportProto("FlatConveyorT1", "Flat conveyor", CountableProductProto.ProductType),
            new TransportProto("PipeT1", "Pipe", FluidProductProto.ProductType),
            new SorterProto("SorterT1", "Sorter"),
            new LiftProto("LiftT1", "Lift"),
            new MiniZipperProto("MiniZipper", "Connector"),
        };
    }
}
