/*
 * Stands in for the host game around the mod. Load clears the engine loop, makes sure the mod
 * folder exists, places eleven entities in Entities and World, then creates and registers the game
 * services and runs the mod's RegisterPrototypes, RegisterDependencies and Initialize with
 * gameWasLoaded true. Frame and Run then drive time, BoostPercent and Name read back what the mod
 * reports for an entity, and Unload disposes the mod and clears the engine loop again. The calls
 * go in this order: Load, then Run or Frame, then Unload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Offices;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.Waste;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Lifts;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Sorters;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Mods;
using Mafi.Core.Population;
using Mafi.Core.Prototypes;
using Mafi.Core.SaveGame;
using Mafi.Unity;
using Mafi.Unity.Camera;
using Mafi.Unity.Entities;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.UiToolkit;
using UnityEngine;

namespace BoostPP.Example;

/// <summary>
/// Does the host game's part on the stand-in in stubs/: builds a small world, registers the game's
/// services, loads the mod in the game's order and runs the game loop. Main and the tests use it.
/// </summary>
public sealed class GameHost
{
    /// <summary>
    /// Engine time passed per Frame; Run divides by it, so Run(3f) gives 180 frames and 30 sim
    /// steps.
    /// </summary>
    public const float FrameSeconds = 1f / 60f;
    public readonly ProtosDb Protos = new();
    public readonly EntitiesManager Entities = new();
    /// <summary>
    /// Holds the same entities as Entities, in placement order, for listing them.
    /// </summary>
    public readonly List<IEntity> World = new();
    /// <summary>
    /// These services are only set in Start; until Load returns they are null.
    /// </summary>
    public UiRoot UiRoot { get; private set; } = null!;
    public RootEscapeManager Escape { get; private set; } = null!;
    public InspectorsManager Inspectors { get; private set; } = null!;
    public EntitiesRenderingManager Rendering { get; private set; } = null!;
    public WorkersManager Workers { get; private set; } = null!;
    private IMod m_mod = null!;
    /// <summary>
    /// Counts the frames this host has run; Frame takes it modulo 6.
    /// </summary>
    private int m_frame;

    /// <summary>Loads the mod from modDir into a new world for the save saveName.</summary>
    public static GameHost Load(string modDir, string saveName)
    {
        // EngineLoop is reached statically, so what an earlier host left in it is cleared before
        // this one is built.
        EngineLoop.Reset();
        // Creates the mod folder if it is missing; an existing folder and its files are left as
        // they are.
        Directory.CreateDirectory(modDir);
        var host = new GameHost();
        // The world is filled before Start, so the entities already exist when the mod
        // initializes, as with a loaded save.
        host.BuildWorld();
        host.Start(modDir, saveName);
        return host;
    }

    private void BuildWorld()
    {
        // Each placement reads id for the EntityId and then At(id++) for the position, so the nth
        // entity gets id n at tile (n*10, 0, 0).
        int id = 1;
        void Place(IEntity e) { Entities.AddEntity(e); World.Add(e); }
        Tile3i At(int x) => new Tile3i(x * 10, 0, 0);
        Place(new Machine(new EntityId(id), Protos.Get<MachineProto>("AssemblyT1"), At(id++)));
        Place(new Machine(new EntityId(id), Protos.Get<MachineProto>("AssemblyT1"), At(id++)));
        Place(new OreSortingPlant(new EntityId(id), Protos.Get<OreSortingPlantProto>("OreSortingPlantT1"), At(id++)));
        Place(new OreSortingPlant(new EntityId(id), Protos.Get<OreSortingPlantProto>("OreSortingPlantT2"), At(id++)));
        Place(new OfficeBuilding(new EntityId(id), Protos.Get<OfficeBuildingProto>("OfficeT1"), At(id++)));
        Place(new WasteSortingPlant(new EntityId(id), Protos.Get<WasteSortingPlantProto>("WasteSortingPlant"), At(id++)));
        // The end tile uses id++ so the next entity moves on; the conveyor with id 7 runs from
        // (70,0,0) to (74,0,0), inside its own 10-tile slot.
        Place(new Transport(new EntityId(id), new TransportTrajectory(Protos.Get<TransportProto>("FlatConveyorT1"), At(id), new Tile3i(id++ * 10 + 4, 0, 0))));
        Place(new Transport(new EntityId(id), new TransportTrajectory(Protos.Get<TransportProto>("PipeT1"), At(id), new Tile3i(id++ * 10 + 4, 0, 0))));
        Place(new Sorter(new EntityId(id), Protos.Get<SorterProto>("SorterT1"), At(id++)));
        Place(new Lift(new EntityId(id), Protos.Get<LiftProto>("LiftT1"), At(id++)));
        Place(new MiniZipper(new EntityId(id), Protos.Get<MiniZipperProto>("MiniZipper"), At(id++)));
    }

    private void Start(string modDir, string saveName)
    {
        UiRoot = new UiRoot();
        Escape = new RootEscapeManager();
        // The inspectors need UiRoot and Escape, so both are created first.
        Inspectors = new InspectorsManager(UiRoot, Escape);
        Rendering = new EntitiesRenderingManager();
        Workers = new WorkersManager(200);
        var builder = new DependencyResolverBuilder();
        // Every service is registered before the mod's RegisterDependencies adds its own
        // registrations to the same builder.
        foreach (object service in new object[] { Entities, new HudController(UiRoot), UiRoot, Escape, new SaveManager(saveName),
                     new CursorPickingManager(Entities, Inspectors, UiRoot), Rendering, Inspectors, new CameraController(), Workers })
            builder.RegisterInstance(service);

        // The mod's steps run in the game's order, and Initialize receives a resolver built only
        // after RegisterDependencies.
        m_mod = new BoostPPMod(new ModManifest(modDir));
        m_mod.RegisterPrototypes(new ProtoRegistrator(m_mod, Protos));
        m_mod.RegisterDependencies(builder, Protos, gameWasLoaded: true);
        m_mod.Initialize(builder.BuildResolver(), gameWasLoaded: true);
    }

    /// <summary>One frame of the game loop; every sixth frame is also a sim step (10 ticks a second).</summary>
    public void Frame()
    {
        EngineLoop.Step(FrameSeconds);
        // The counter is incremented before the test, so the first sim step runs on frame 6, not
        // frame 1.
        if (++m_frame % 6 == 0) Entities.SimStep();
    }

    public void Run(float seconds)
    {
        // The frame count is rounded to a whole number: Run(0.01f) gives Math.Round(0.6), which is
        // 1 frame.
        for (int i = 0; i < (int)Math.Round(seconds / FrameSeconds); i++) Frame();
    }

    /// <summary>The boost percent of an entity as the mod reports it.</summary>
    public static int BoostPercent(IEntity entity) => entity switch
    {
        Transport => (int)Math.Round(TransportSpeedPatch.GetMultiplier(entity.Id) * 100),
        Sorter or Lift or MiniZipper => (int)Math.Round(ThroughputBoostPatch.GetMultiplier(entity.Id) * 100),
        _ => BoostManager.GetBoostPercent(entity.Id),
    };

    /// <summary>The name of an entity's prototype.</summary>
    public static string Name(IEntity entity) =>
        (entity.GetType().GetProperty("Prototype")?.GetValue(entity) as Proto)?.Strings.Name.ToString() ?? "";

    /// <summary>Unloads the mod, as the game does when leaving the save.</summary>
    public void Unload()
    {
        ((IDisposable)m_mod).Dispose();
        // Runs after Dispose, so what the mod left in the engine loop while shutting down is
        // cleared as well.
        EngineLoop.Reset();
    }
}
