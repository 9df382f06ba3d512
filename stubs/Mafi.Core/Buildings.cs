// Stand-in for the host game's production buildings (Mafi.Core assembly): machines, ore
// sorters, offices and waste sorters. Not the game's code: written from the calls the mod in
// src/ makes. Costs come from the prototype; SimUpdate does one tick of work.
using System.Runtime.CompilerServices;
using Mafi.Core.Blueprints;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.ComputingPower;
using Mafi.Core.Factory.ElectricPower;
using Mafi.Core.Maintenance;
using Mafi.Core.Population;

namespace Mafi.Core.Factory
{
    /// <summary>How a building spent its ticks: A working, B missing input, C output full,
    /// D cannot work. YearlyRolling covers the last <see cref="TicksPerYear"/> ticks.</summary>
    public sealed class ProductivityCounterHistory
    {
        public const int TicksPerYear = 3600;
        public struct Data
        {
            public int CategoryA, CategoryB, CategoryC, CategoryD;
        }

        private readonly byte[] m_ring = new byte[TicksPerYear];
        private int m_recorded;
        private Data m_yearly;
        public Data YearlyRolling => m_yearly;

        /// <summary>Records one tick of the given category (0 = A .. 3 = D).</summary>
        public void Record(int category)
        {
            int slot = m_recorded % TicksPerYear;
            if (m_recorded >= TicksPerYear) add(m_ring[slot], -1);
            m_ring[slot] = (byte)category;
            add(category, 1);
            m_recorded++;
        }

        private void add(int category, int delta)
        {
            switch (category)
            {
                case 0: m_yearly.CategoryA += delta; break;
                case 1: m_yearly.CategoryB += delta; break;
                case 2: m_yearly.CategoryC += delta; break;
                default: m_yearly.CategoryD += delta; break;
            }
        }
    }
}

namespace Mafi.Core.Factory.Machines
{
    public sealed class MachineProto : StaticEntityProto
    {
        /// <summary>Ticks one recipe takes at 100% speed.</summary>
        public int RecipeDuration = 10;
        public int OutputPerRecipe = 1, OutputCapacity = 1000;
        public MachineProto(string id, string name, int workers = 4) : base(id, name, 100, workers, 2, 2) { }
    }

    public class Machine : StaticEntity, IEntityWithSimUpdate, IElectricityConsumingEntity, IEntityWithWorkers,
        IMaintainedEntity, IComputingConsumingEntity
    {
        private Percent m_speedFactorBase = 100.Percent();
        private Percent m_speedFactor;
        private float m_recipeProgress;

        public MachineProto Prototype { get; }
        public ProductivityCounterHistory ProductivityCounterHistory { get; } = new ProductivityCounterHistory();
        /// <summary>The speed the machine works at now.</summary>
        public Percent SpeedFactor => m_speedFactor;
        public int RecipesCompleted { get; private set; }
        /// <summary>Finished products; nothing takes them out, so a machine stops once it is full.</summary>
        public int OutputBuffer { get; private set; }
        /// <summary>A paused machine cannot work (category D).</summary>
        public bool IsPaused { get; set; }

        public Machine(EntityId id, MachineProto proto, Tile3i tile) : base(id, tile)
        {
            Prototype = proto;
            updateSpeedFactor();
            initConsumers();
        }

        public Electricity PowerRequired { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.ElectricityConsumed; }
        public int WorkersNeeded { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.Workers; }
        public MaintenanceCosts MaintenanceCosts { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.Maintenance; }
        public Computing ComputingRequired { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.ComputingConsumed; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void updateSpeedFactor() => m_speedFactor = m_speedFactorBase;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void IEntityWithSimUpdate.SimUpdate()
        {
            // Only pausing and a full output buffer stop this stub's machine; it also works
            // without power or workers, unlike the game, where a machine without electricity or
            // workers stops working.
            if (IsPaused) { ProductivityCounterHistory.Record(3); return; }
            if (OutputBuffer + Prototype.OutputPerRecipe > Prototype.OutputCapacity) { ProductivityCounterHistory.Record(2); return; }
            ProductivityCounterHistory.Record(0);
            m_recipeProgress += m_speedFactor.ToFloat();
            while (m_recipeProgress >= Prototype.RecipeDuration)
            {
                m_recipeProgress -= Prototype.RecipeDuration;
                OutputBuffer += Prototype.OutputPerRecipe;
                RecipesCompleted++;
            }
        }

        /// <summary>Writes the machine's settings into a blueprint.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddToConfig(EntityConfigData data) => data.SetInt("IsPaused", IsPaused ? 1 : 0);

        /// <summary>Takes the settings of a blueprint.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyConfig(EntityConfigData data)
        {
            if (data.GetInt("IsPaused") is int paused) IsPaused = paused != 0;
        }
    }
}

namespace Mafi.Core.Buildings.OreSorting
{
    public sealed class OreSortingPlantProto : StaticEntityProto
    {
        /// <summary>Ore sorted per <see cref="SortingDuration"/> ticks.</summary>
        public Quantity QuantityPerDuration;
        public int SortingDuration = 10;
        /// <summary>The input buffer at 100%.</summary>
        public Quantity BufferCapacity;
        public OreSortingPlantProto(string id, string name, int quantityPerDuration, int bufferCapacity,
            int electricityKw, int workers, int maintenancePerMonth)
            : base(id, name, electricityKw, workers, maintenancePerMonth, 0)
        {
            QuantityPerDuration = new Quantity(quantityPerDuration);
            BufferCapacity = new Quantity(bufferCapacity);
        }
    }

    public class OreSortingPlant : StaticEntity, IEntityWithSimUpdate, IElectricityConsumingEntity, IEntityWithWorkers,
        IMaintainedEntity, IComputingConsumingEntity
    {
        private int m_ticksToNextSort;
        public OreSortingPlantProto Prototype { get; }
        public Quantity Capacity { get; private set; }
        public Quantity SortedPerDuration { get; private set; }
        public Quantity Buffer { get; private set; }
        public Quantity TotalSorted { get; private set; }

        public OreSortingPlant(EntityId id, OreSortingPlantProto proto, Tile3i tile) : base(id, tile)
        {
            Prototype = proto;
            SortedPerDuration = proto.QuantityPerDuration;
            m_ticksToNextSort = proto.SortingDuration;
            updateCapacity(100.Percent());
            initConsumers();
        }

        public Electricity PowerRequired { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.ElectricityConsumed; }
        public int WorkersNeeded { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.Workers; }
        public MaintenanceCosts MaintenanceCosts { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.Maintenance; }
        public Computing ComputingRequired { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.ComputingConsumed; }

        /// <summary>The buffer holds the prototype's capacity times the multiplier.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void updateCapacity(Percent newMultiplier) => Capacity = Prototype.BufferCapacity.ScaledBy(newMultiplier);

        /// <summary>Stand-in: puts ore into the buffer as far as it has room; returns what was taken.</summary>
        public Quantity AddInput(Quantity quantity)
        {
            Quantity taken = Quantity.Min(quantity, Capacity - Buffer);
            if (taken.Value < 0) taken = Quantity.Zero;
            Buffer += taken;
            return taken;
        }

        void IEntityWithSimUpdate.SimUpdate()
        {
            if (--m_ticksToNextSort > 0) return;
            m_ticksToNextSort = Prototype.SortingDuration;
            Quantity sorted = Quantity.Min(SortedPerDuration, Buffer);
            Buffer -= sorted;
            TotalSorted += sorted;
        }
    }
}

namespace Mafi.Core.Buildings.Offices
{
    public sealed class OfficeBuildingProto : StaticEntityProto
    {
        /// <summary>Ticks one recipe takes.</summary>
        public int RecipeDuration = 20;
        public int FocusPointsPerRecipe = 4;
        public OfficeBuildingProto(string id, string name) : base(id, name, 50, 10, 2, 4) { }
    }

    public class OfficeBuilding : StaticEntity, IEntityWithSimUpdate, IElectricityConsumingEntity, IEntityWithWorkers,
        IMaintainedEntity, IComputingConsumingEntity
    {
        private readonly TickTimer m_recipeStepsLeft = new TickTimer();
        public OfficeBuildingProto Prototype { get; }
        public int RecipesCompleted { get; private set; }
        /// <summary>Focus produced in the last tick (non-zero in the tick a recipe completes).</summary>
        public int FocusPointsLastTick { get; set; }
        /// <summary>The most focus one recipe gives.</summary>
        public int FocusPointsMaxAvailable { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.FocusPointsPerRecipe; }

        public OfficeBuilding(EntityId id, OfficeBuildingProto proto, Tile3i tile) : base(id, tile)
        {
            Prototype = proto;
            m_recipeStepsLeft.Start(proto.RecipeDuration);
            initConsumers();
        }

        public Electricity PowerRequired { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.ElectricityConsumed; }
        public int WorkersNeeded { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.Workers; }
        public MaintenanceCosts MaintenanceCosts { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.Maintenance; }
        public Computing ComputingRequired { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.ComputingConsumed; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void IEntityWithSimUpdate.SimUpdate()
        {
            FocusPointsLastTick = 0;
            if (m_recipeStepsLeft.IsFinished)
            {
                RecipesCompleted++;
                FocusPointsLastTick = Prototype.FocusPointsPerRecipe;
                m_recipeStepsLeft.Start(Prototype.RecipeDuration);
            }
            m_recipeStepsLeft.DecrementOnly();
        }
    }
}

namespace Mafi.Core.Buildings.Waste
{
    public sealed class WasteSortingPlantProto : StaticEntityProto
    {
        /// <summary>Ticks one batch takes.</summary>
        public int RecyclingDuration = 20;
        public WasteSortingPlantProto(string id, string name) : base(id, name, 200, 8, 3, 0) { }
    }

    public class WasteSortingPlant : StaticEntity, IEntityWithSimUpdate, IElectricityConsumingEntity, IEntityWithWorkers,
        IMaintainedEntity, IComputingConsumingEntity
    {
        private readonly TickTimer m_recyclingTimer = new TickTimer();
        public WasteSortingPlantProto Prototype { get; }
        public int BatchesRecycled { get; private set; }

        public WasteSortingPlant(EntityId id, WasteSortingPlantProto proto, Tile3i tile) : base(id, tile)
        {
            Prototype = proto;
            m_recyclingTimer.Start(proto.RecyclingDuration);
            initConsumers();
        }

        public Electricity PowerRequired { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.ElectricityConsumed; }
        public int WorkersNeeded { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.Workers; }
        public MaintenanceCosts MaintenanceCosts { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.Maintenance; }
        public Computing ComputingRequired { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.ComputingConsumed; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void IEntityWithSimUpdate.SimUpdate()
        {
            if (m_recyclingTimer.IsFinished)
            {
                BatchesRecycled++;
                m_recyclingTimer.Start(Prototype.RecyclingDuration);
            }
            m_recyclingTimer.DecrementOnly();
        }
    }
}
