/*
 * Serves as the game's entry point for the mod. The constructor makes sure a default config.json
 * exists and builds the JSON config. RegisterPrototypes then copies that config into the static
 * tuning properties and installs the first Harmony patches. Initialize points every store at the
 * current save, hooks entity removal, resolves UI services and adds simulation patches found by
 * reflection. Other classes read the static properties, through GetMaxBoostForEntity and
 * GetScalingForEntity, which pick the office, ore sorter, waste sorter or general set by entity
 * type. Initialize depends on the Harmony instance that RegisterPrototypes creates, so it must
 * come second.
 */
using System;
using System.IO;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Buildings.Offices;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.Waste;
using Mafi.Core.Entities;
using HarmonyLib;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.SaveGame;
using Mafi.Localization;
using Mafi.Unity.Ui;
using Mafi.Unity.InputControl;
using UnityEngine;

namespace BoostPP;

public sealed class BoostPPMod : IMod, IDisposable
{
    /// <summary>
    /// All tuning values are percentages, and each default here matches the "default" entry that
    /// EnsureConfigExists writes for the same key. Only RegisterPrototypes replaces them, and only
    /// when a key reads in range.
    /// </summary>
    public static int MaxBoostPercent { get; private set; } = 260;
    public static int WorkerScaling { get; private set; } = 285;
    public static int EnergyScaling { get; private set; } = 330;
    public static int MaintenanceScaling { get; private set; } = 300;
    public static int TransportEnergyScaling { get; private set; } = 385;
    public static int BeltInventoryBonus { get; private set; } = 100;
    public static int ComputingScaling { get; private set; } = 185;
    public static int OfficeMaxBoostPercent { get; private set; } = 260;
    public static int OfficeComputingScaling { get; private set; } = 80;
    public static int OfficeWorkerScaling { get; private set; } = 220;
    public static int OfficeEnergyScaling { get; private set; } = 260;
    public static int OfficeMaintenanceScaling { get; private set; } = 200;
    public static int OfficeFocusScaling { get; private set; } = 120;
    public static int OreSorterMaxBoostPercent { get; private set; } = 260;
    public static int OreSorterWorkerScaling { get; private set; } = 285;
    public static int OreSorterEnergyScaling { get; private set; } = 330;
    public static int OreSorterMaintenanceScaling { get; private set; } = 300;
    public static int OreSorterCapacityMultiplierT1 { get; private set; } = 100;
    public static int OreSorterCapacityMultiplierT2 { get; private set; } = 100;
    public static int OreSorterSortingSpeedBonus { get; private set; } = 50;
    public static int WasteMaxBoostPercent { get; private set; } = 260;
    public static int WasteWorkerScaling { get; private set; } = 285;
    public static int WasteEnergyScaling { get; private set; } = 330;
    public static int WasteMaintenanceScaling { get; private set; } = 300;
    /// <summary>
    /// Set from the manifest in the constructor; empty until then.
    /// </summary>
    public static string ModDir { get; private set; } = string.Empty;
    public static bool DebugMode { get; private set; } = false;

    /// <summary>
    /// Static so that Dispose and Initialize reach the instance RegisterPrototypes created; null
    /// before the first RegisterPrototypes and again after Dispose.
    /// </summary>
    private static HarmonyLib.Harmony? m_harmony;
    /// <summary>
    /// Guards RegisterPrototypes so config reads and patching happen once; Dispose clears it so a
    /// later call repeats them.
    /// </summary>
    private static bool s_patchesApplied;

    public string Name => "Boost++";
    public int Version => 1;
    public bool IsUiOnly => false;
    public Option<IConfig> ModConfig { get; set; }
    public ModManifest Manifest { get; }
    public ModJsonConfig JsonConfig { get; }
    /// <summary>
    /// Static handle to the same config object as JsonConfig, for code with no reference to the mod
    /// instance.
    /// </summary>
    public static ModJsonConfig? StaticConfig { get; private set; }

    public BoostPPMod(ModManifest manifest)
    {
        Manifest = manifest;
        ModDir = manifest.RootDirectoryPath;
        // The defaults file is written before ModJsonConfig is constructed, so on a first run it
        // is already on disk when the config object is made.
        EnsureConfigExists(manifest.RootDirectoryPath);
        JsonConfig = new ModJsonConfig(this);
        StaticConfig = JsonConfig;
    }

    /// <summary>
    /// Does nothing if config.json is present, so edits a user made are never overwritten.
    /// </summary>
    private static void EnsureConfigExists(string modDir)
    {
        var configPath = System.IO.Path.Combine(modDir, "config.json");
        if (File.Exists(configPath))
            return;

        // Every key that RegisterPrototypes reads is written, in the order it reads them, each at
        // the default of its property: a missing key would stop every later read.
        File.WriteAllText(configPath,
            "{\n"
            + "    \"maxBoostPercent\": { \"default\": 260, \"is_integer\": true, \"description\": \"Maximum boost percentage allowed (100-1000)\", \"min\": 100, \"max\": 1000 },\n"
            + "    \"workerScaling\": { \"default\": 285, \"is_integer\": true, \"description\": \"Worker cost scaling % of a boost\", \"min\": 0, \"max\": 400 },\n"
            + "    \"energyScaling\": { \"default\": 330, \"is_integer\": true, \"description\": \"Energy cost scaling % of a boost\", \"min\": 0, \"max\": 400 },\n"
            + "    \"maintenanceScaling\": { \"default\": 300, \"is_integer\": true, \"description\": \"Maintenance cost scaling % of a boost\", \"min\": 0, \"max\": 400 },\n"
            + "    \"transportEnergyScaling\": { \"default\": 385, \"is_integer\": true, \"description\": \"Belt and pipe energy cost scaling % of a boost\", \"min\": 0, \"max\": 400 },\n"
            + "    \"computingScaling\": { \"default\": 185, \"is_integer\": true, \"description\": \"Computing cost scaling % of a boost\", \"min\": 0, \"max\": 400 },\n"
            + "    \"officeMaxBoostPercent\": { \"default\": 260, \"is_integer\": true, \"description\": \"Office maximum boost percentage (100-1000)\", \"min\": 100, \"max\": 1000 },\n"
            + "    \"officeComputingScaling\": { \"default\": 80, \"is_integer\": true, \"description\": \"Office computing cost scaling % of a boost\", \"min\": 0, \"max\": 400 },\n"
            + "    \"officeWorkerScaling\": { \"default\": 220, \"is_integer\": true, \"description\": \"Office worker cost scaling % of a boost\", \"min\": 0, \"max\": 400 },\n"
            + "    \"officeEnergyScaling\": { \"default\": 260, \"is_integer\": true, \"description\": \"Office energy cost scaling % of a boost\", \"min\": 0, \"max\": 400 },\n"
            + "    \"officeMaintenanceScaling\": { \"default\": 200, \"is_integer\": true, \"description\": \"Office maintenance cost scaling % of a boost\", \"min\": 0, \"max\": 400 },\n"
            + "    \"officeFocusScaling\": { \"default\": 120, \"is_integer\": true, \"description\": \"Office focus output scaling % of a boost\", \"min\": 0, \"max\": 400 },\n"
            + "    \"oreSorterMaxBoostPercent\": { \"default\": 260, \"is_integer\": true, \"description\": \"Ore sorter maximum boost percentage (100-1000)\", \"min\": 100, \"max\": 1000 },\n"
            + "    \"oreSorterWorkerScaling\": { \"default\": 285, \"is_integer\": true, \"description\": \"Ore sorter worker cost scaling % of a boost\", \"min\": 0, \"max\": 400 },\n"
            + "    \"oreSorterEnergyScaling\": { \"default\": 330, \"is_integer\": true, \"description\": \"Ore sorter energy cost scaling % of a boost\", \"min\": 0, \"max\": 400 },\n"
            + "    \"oreSorterMaintenanceScaling\": { \"default\": 300, \"is_integer\": true, \"description\": \"Ore sorter maintenance cost scaling % of a boost\", \"min\": 0, \"max\": 400 },\n"
            + "    \"oreSorterCapacityMultiplier\": { \"default\": 100, \"is_integer\": true, \"description\": \"Ore sorter capacity multiplier % (100-500), overridden by the T2 key\", \"min\": 100, \"max\": 500 },\n"
            + "    \"oreSorterCapacityMultiplierT1\": { \"default\": 100, \"is_integer\": true, \"description\": \"Small ore sorter capacity multiplier % (100-500)\", \"min\": 100, \"max\": 500 },\n"
            + "    \"oreSorterCapacityMultiplierT2\": { \"default\": 100, \"is_integer\": true, \"description\": \"Large ore sorter capacity multiplier % (100-500)\", \"min\": 100, \"max\": 500 },\n"
            + "    \"oreSorterSortingSpeedBonus\": { \"default\": 50, \"is_integer\": true, \"description\": \"Ore sorter sorting speed bonus % (50-500)\", \"min\": 50, \"max\": 500 },\n"
            + "    \"beltInventoryBonus\": { \"default\": 100, \"is_integer\": true, \"description\": \"Boosted belt inventory bonus % (0-100)\", \"min\": 0, \"max\": 100 },\n"
            + "    \"wasteMaxBoostPercent\": { \"default\": 260, \"is_integer\": true, \"description\": \"Waste sorter maximum boost percentage (100-1000)\", \"min\": 100, \"max\": 1000 },\n"
            + "    \"wasteWorkerScaling\": { \"default\": 285, \"is_integer\": true, \"description\": \"Waste sorter worker cost scaling % of a boost\", \"min\": 0, \"max\": 400 },\n"
            + "    \"wasteEnergyScaling\": { \"default\": 330, \"is_integer\": true, \"description\": \"Waste sorter energy cost scaling % of a boost\", \"min\": 0, \"max\": 400 },\n"
            + "    \"wasteMaintenanceScaling\": { \"default\": 300, \"is_integer\": true, \"description\": \"Waste sorter maintenance cost scaling % of a boost\", \"min\": 0, \"max\": 400 }\n}");
    }

    public void RegisterPrototypes(ProtoRegistrator registrator)
    {
        // A second call returns at once: nothing is re-read and no patch is applied twice.
        if (s_patchesApplied)
            return;

        s_patchesApplied = true;

        ModTranslation.Initialize(registrator.ActiveMod.Manifest.RootDirectoryPath);

        // The three stores are reset here; each is later given the save's name in Initialize.
        BoostCommentStore.Init();
        BoostRenameStore.Init();
        BoostGroupStore.Init();

        try
        {
            // Out-of-range values are skipped, not clamped, so the property keeps its current
            // value; for example 1500 leaves MaxBoostPercent at 260.
            int maxBoost = JsonConfig.GetInt("maxBoostPercent");
            if (maxBoost >= 100 && maxBoost <= 1000)
                MaxBoostPercent = maxBoost;

            // These four keys have no range check, unlike the bounded keys around them.
            WorkerScaling = JsonConfig.GetInt("workerScaling");
            EnergyScaling = JsonConfig.GetInt("energyScaling");
            MaintenanceScaling = JsonConfig.GetInt("maintenanceScaling");
            TransportEnergyScaling = JsonConfig.GetInt("transportEnergyScaling");

            int computingScaling = JsonConfig.GetInt("computingScaling");
            // Only a lower bound applies here, so any non-negative computing scaling is taken.
            if (computingScaling >= 0)
                ComputingScaling = computingScaling;

            int officeMaxBoost = JsonConfig.GetInt("officeMaxBoostPercent");
            if (officeMaxBoost >= 100 && officeMaxBoost <= 1000)
                OfficeMaxBoostPercent = officeMaxBoost;

            int officeComputing = JsonConfig.GetInt("officeComputingScaling");
            if (officeComputing >= 0)
                OfficeComputingScaling = officeComputing;

            OfficeWorkerScaling = JsonConfig.GetInt("officeWorkerScaling");
            OfficeEnergyScaling = JsonConfig.GetInt("officeEnergyScaling");
            OfficeMaintenanceScaling = JsonConfig.GetInt("officeMaintenanceScaling");

            int officeFocus = JsonConfig.GetInt("officeFocusScaling");
            if (officeFocus >= 0)
                OfficeFocusScaling = officeFocus;

            int oreSorterMaxBoost = JsonConfig.GetInt("oreSorterMaxBoostPercent");
            if (oreSorterMaxBoost >= 100 && oreSorterMaxBoost <= 1000)
                OreSorterMaxBoostPercent = oreSorterMaxBoost;

            OreSorterWorkerScaling = JsonConfig.GetInt("oreSorterWorkerScaling");
            OreSorterEnergyScaling = JsonConfig.GetInt("oreSorterEnergyScaling");
            OreSorterMaintenanceScaling = JsonConfig.GetInt("oreSorterMaintenanceScaling");

            // The key without a tier writes into T2 and is read before the T2 key, which wins when
            // both are in range: with 300 here and 100 for T2, T2 ends as 100.
            int osCapMult = JsonConfig.GetInt("oreSorterCapacityMultiplier");
            if (osCapMult >= 100 && osCapMult <= 500)
                OreSorterCapacityMultiplierT2 = osCapMult;

            int osCapT1 = JsonConfig.GetInt("oreSorterCapacityMultiplierT1");
            if (osCapT1 >= 100 && osCapT1 <= 500)
                OreSorterCapacityMultiplierT1 = osCapT1;

            int osCapT2 = JsonConfig.GetInt("oreSorterCapacityMultiplierT2");
            if (osCapT2 >= 100 && osCapT2 <= 500)
                OreSorterCapacityMultiplierT2 = osCapT2;

            int osSpeedBonus = JsonConfig.GetInt("oreSorterSortingSpeedBonus");
            // The sorting speed bonus has its own range of 50 to 500, not the 100 to 500 of the
            // capacity multipliers.
            if (osSpeedBonus >= 50 && osSpeedBonus <= 500)
                OreSorterSortingSpeedBonus = osSpeedBonus;

            int beltBonus = JsonConfig.GetInt("beltInventoryBonus");
            // The belt inventory bonus is kept within 0 to 100.
            if (beltBonus >= 0 && beltBonus <= 100)
                BeltInventoryBonus = beltBonus;

            int wasteMaxBoost = JsonConfig.GetInt("wasteMaxBoostPercent");
            if (wasteMaxBoost >= 100 && wasteMaxBoost <= 1000)
                WasteMaxBoostPercent = wasteMaxBoost;

            WasteWorkerScaling = JsonConfig.GetInt("wasteWorkerScaling");
            WasteEnergyScaling = JsonConfig.GetInt("wasteEnergyScaling");
            WasteMaintenanceScaling = JsonConfig.GetInt("wasteMaintenanceScaling");
        }
        catch (Exception) {}

        // This id must match the one Dispose passes to UnpatchAll, or those patches would stay in
        // place.
        m_harmony = new HarmonyLib.Harmony("com.boost-plus-plus.mod");
        EscapeHandlerGuard.Apply(m_harmony);
        TransportSpeedPatch.Apply(m_harmony);
        ThroughputBoostPatch.Apply(m_harmony);
        BeltInventoryPatch.Apply(m_harmony);
        BoostInspectorPatch.TryApply(m_harmony);
    }

    public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded)
    {
        // Registered as itself so Initialize can resolve the same BoostHudManager and finish its
        // inspector setup.
        depBuilder.RegisterDependency<BoostHudManager>().AsSelf();
    }

    public void EarlyInit(DependencyResolver resolver) {}

    public void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues) {}

    public void Dispose()
    {
        // Removes every patch under this id, including those added later in Initialize, and resets
        // the guard so a new RegisterPrototypes re-reads config and re-patches.
        m_harmony?.UnpatchAll("com.boost-plus-plus.mod");
        m_harmony = null;
        s_patchesApplied = false;
    }

    /// <summary>
    /// The checks run in a fixed order and anything else, including null, gets the general
    /// MaxBoostPercent.
    /// </summary>
    public static int GetMaxBoostForEntity(object entity)
    {
        if (entity is OfficeBuilding) return OfficeMaxBoostPercent;
        if (entity is OreSortingPlant) return OreSorterMaxBoostPercent;
        if (entity is WasteSortingPlant) return WasteMaxBoostPercent;
        return MaxBoostPercent;
    }

    /// <summary>Same as GetMaxBoostForEntity but takes an inspector type name string.</summary>
    public static int GetMaxBoostForEntityType(string typeName)
    {
        // A name not listed here, including one that differs only in case, falls back to the
        // general MaxBoostPercent.
        switch (typeName)
        {
            case "OfficeBuildingInspector": return OfficeMaxBoostPercent;
            case "OreSortingPlantInspector": return OreSorterMaxBoostPercent;
            case "WasteSortingPlantInspector": return WasteMaxBoostPercent;
            default: return MaxBoostPercent;
        }
    }

    /// <summary>
    /// Every branch assigns all three out values, using the same type order as
    /// GetMaxBoostForEntity.
    /// </summary>
    public static void GetScalingForEntity(object entity, out int workerScaling, out int energyScaling, out int maintenanceScaling)
    {
        if (entity is OfficeBuilding) { workerScaling = OfficeWorkerScaling; energyScaling = OfficeEnergyScaling; maintenanceScaling = OfficeMaintenanceScaling; return; }
        if (entity is OreSortingPlant) { workerScaling = OreSorterWorkerScaling; energyScaling = OreSorterEnergyScaling; maintenanceScaling = OreSorterMaintenanceScaling; return; }
        if (entity is WasteSortingPlant) { workerScaling = WasteWorkerScaling; energyScaling = WasteEnergyScaling; maintenanceScaling = WasteMaintenanceScaling; return; }
        workerScaling = WorkerScaling; energyScaling = EnergyScaling; maintenanceScaling = MaintenanceScaling;
    }

    /// <summary>
    /// Remembers which EntitiesManager the removal handler was attached to, so it can be detached
    /// from that same instance on the next load.
    /// </summary>
    private static EntitiesManager? s_removalSource;
    /// <summary>
    /// A static method rather than a lambda, so the -= below matches the delegate that += added
    /// earlier.
    /// </summary>
    private static void OnEntityRemoved(IEntity entity) => BoostManager.RemoveEntity(entity.Id);

    public void Initialize(DependencyResolver resolver, bool gameWasLoaded)
    {
        // Every store gets the save's name before anything is loaded or applied; BoostRenameStore,
        // for one, reloads its names from that save's folder in SetSaveName.
        ISaveManager saveManager = resolver.Resolve<ISaveManager>();
        BoostManager.SetSaveName(saveManager.GameName);
        TransportSpeedPatch.SetSaveName(saveManager.GameName);
        ThroughputBoostPatch.SetSaveName(saveManager.GameName);
        BoostCommentStore.SetSaveName(saveManager.GameName);
        BoostRenameStore.SetSaveName(saveManager.GameName);
        BoostGroupStore.SetSaveName(saveManager.GameName);
        resolver.Resolve<BoostHudManager>().LateInitInspector(resolver);
        BoostManager.Initialize(resolver);
        // A deleted entity's boost and counters go at once; a previous load's handler is dropped first.
        if (s_removalSource != null) s_removalSource.EntityRemoved -= OnEntityRemoved;
        s_removalSource = resolver.Resolve<EntitiesManager>();
        s_removalSource.EntityRemoved += OnEntityRemoved;
        // Uses the Harmony instance created in RegisterPrototypes, which has to have run first.
        BoostCostPatch.Apply(m_harmony!);
        // Each optional service is resolved in its own try, so one that can't be resolved leaves
        // its field unset without stopping the rest.
        try { BoostGroupPickPatch.Picker = resolver.Resolve<CursorPickingManager>(); } catch (Exception) {}
        try
        {
            BoostHighlighter.Renderer = resolver.Resolve<Mafi.Unity.Entities.EntitiesRenderingManager>();
            BoostHighlighter.Entities = resolver.Resolve<Mafi.Core.Entities.EntitiesManager>();
        }
        catch (Exception) {}
        try { BoostHighlighter.InspectorsManagerObj = resolver.Resolve<InspectorsManager>(); } catch (Exception) {}
        BoostGroupPickPatch.Apply(m_harmony!);
        // Saved boosts and multipliers are loaded only after the cost and pick patches and the
        // removal hook are in place.
        BoostManager.LoadAndApply();
        TransportSpeedPatch.LoadSaved();
        ThroughputBoostPatch.LoadSaved();
        ThroughputBoostPatch.ApplyToLoadedEntities(resolver.Resolve<EntitiesManager>());

        try
        {
            // Looks first for SimUpdate under its explicit interface implementation name, then
            // falls back to a method named plainly SimUpdate. If neither exists, no postfix is
            // added.
            var machineSimUpdate = typeof(Machine).GetMethod("Mafi.Core.Entities.IEntityWithSimUpdate.SimUpdate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                                ?? typeof(Machine).GetMethod("SimUpdate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (machineSimUpdate != null)
                m_harmony?.Patch(machineSimUpdate, postfix: new HarmonyMethod(typeof(BoostManager), nameof(BoostManager.MachineSimUpdatePostfix)));
        }
        catch (Exception) {}

        // Each reflection patch sits in its own try, so a lookup or patch that throws skips only
        // that one patch.
        try
        {
            var officeSimUpdate = typeof(OfficeBuilding).GetMethod("Mafi.Core.Entities.IEntityWithSimUpdate.SimUpdate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                                ?? typeof(OfficeBuilding).GetMethod("SimUpdate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (officeSimUpdate != null)
                m_harmony?.Patch(officeSimUpdate, postfix: new HarmonyMethod(typeof(BoostManager), nameof(BoostManager.OfficeSimUpdatePostfix)));
        }
        catch (Exception) {}

        try
        {
            // Patches the getter of FocusPointsMaxAvailable, so every read of that property passes
            // through the postfix.
            var focusMaxGetter = typeof(OfficeBuilding).GetProperty("FocusPointsMaxAvailable", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetGetMethod();
            if (focusMaxGetter != null)
                m_harmony?.Patch(focusMaxGetter, postfix: new HarmonyMethod(typeof(BoostManager), nameof(BoostManager.OfficeFocusMaxAvailablePostfix)));
        }
        catch (Exception) {}

        try
        {
            var wasteSimUpdate = typeof(WasteSortingPlant).GetMethod("Mafi.Core.Entities.IEntityWithSimUpdate.SimUpdate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                              ?? typeof(WasteSortingPlant).GetMethod("SimUpdate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (wasteSimUpdate != null)
                m_harmony?.Patch(wasteSimUpdate, postfix: new HarmonyMethod(typeof(BoostManager), nameof(BoostManager.WasteSimUpdatePostfix)));
        }
        catch (Exception) {}

        try
        {
            // updateCapacity is non-public, hence NonPublic only; a prefix rather than a postfix
            // runs before the game's own capacity update.
            var updateCapacity = typeof(OreSortingPlant).GetMethod("updateCapacity", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (updateCapacity != null)
                m_harmony?.Patch(updateCapacity, prefix: new HarmonyMethod(typeof(BoostManager), nameof(BoostManager.OreSorterUpdateCapacityPrefix)));
        }
        catch (Exception) {}

        // Runs after the updateCapacity prefix is installed, so the configured capacity reaches
        // ore sorters that already exist.
        BoostManager.ApplyGlobalCapacityToAllOreSorters();
        // Maintenance sanitizing only happens when an existing save was loaded, not for a new
        // game.
        if (gameWasLoaded) BoostManager.SanitizeMaintenanceOnLoad();
    }
}
