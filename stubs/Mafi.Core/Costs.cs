// Stand-in for the host game's power, computing, workers, maintenance and blueprint services
// (Mafi.Core assembly). Not the game's code: written from the calls the mod in src/ makes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Products;

namespace Mafi.Core.Factory.ElectricPower
{
    public interface IElectricityConsumingEntity : IEntity
    {
        Electricity PowerRequired { get; }
    }

    /// <summary>An entity's connection to the grid: what it currently asks for.</summary>
    public sealed class ElectricityConsumer
    {
        private readonly IElectricityConsumingEntity m_entity;
        public Electricity PowerDemanded { get; private set; }
        public ElectricityConsumer(IElectricityConsumingEntity entity) { m_entity = entity; OnPowerRequiredChanged(); }
        /// <summary>Reads the entity's demand again.</summary>
        public void OnPowerRequiredChanged() => PowerDemanded = m_entity.PowerRequired;
    }
}

namespace Mafi.Core.Factory.ComputingPower
{
    public interface IComputingConsumingEntity : IEntity
    {
        Computing ComputingRequired { get; }
    }

    public sealed class ComputingConsumer
    {
        private readonly IComputingConsumingEntity m_entity;
        public Computing ComputingDemanded { get; private set; }
        public ComputingConsumer(IComputingConsumingEntity entity) { m_entity = entity; OnComputingRequiredChanged(); }
        /// <summary>Reads the entity's demand again.</summary>
        public void OnComputingRequiredChanged() => ComputingDemanded = m_entity.ComputingRequired;
    }
}

namespace Mafi.Core.Population
{
    public interface IEntityWithWorkers : IEntity
    {
        int WorkersNeeded { get; }
    }

    /// <summary>A pool of workers shared out to the entities that need them.</summary>
    public sealed class WorkersManager
    {
        private readonly Dictionary<EntityId, int> m_assigned = new();
        public int FreeWorkers { get; private set; }

        /// <summary>Stand-in: the settlement's workforce.</summary>
        public WorkersManager(int totalWorkers) { FreeWorkers = totalWorkers; }

        public int GetWorkersAssigned(IEntityWithWorkers entity) => m_assigned.TryGetValue(entity.Id, out int n) ? n : 0;

        /// <summary>Takes back the entity's workers and assigns it what it needs now, as far as
        /// the free workers allow.</summary>
        public void ReturnWorkersVoluntarily(IEntityWithWorkers entity)
        {
            FreeWorkers += GetWorkersAssigned(entity);
            int given = Math.Min(entity.WorkersNeeded, FreeWorkers);
            FreeWorkers -= given;
            m_assigned[entity.Id] = given;
        }
    }
}

namespace Mafi.Core.Maintenance
{
    /// <summary>What keeping an entity running costs.</summary>
    public readonly struct MaintenanceCosts
    {
        public ProductProto Product { get; }
        public PartialQuantity MaintenancePerMonth { get; }
        public PartialQuantity MaxMaintenancePerMonth { get; }
        /// <summary>Extra months of maintenance the entity can store beyond one month.</summary>
        public int ExtraBufferDuration { get; }
        public Percent InitialMaintenanceBoost { get; }

        public MaintenanceCosts(ProductProto product, PartialQuantity maintenancePerMonth, PartialQuantity maxMaintenancePerMonth,
            int extraBufferDuration, Percent initialMaintenanceBoost)
        {
            Product = product;
            MaintenancePerMonth = maintenancePerMonth;
            MaxMaintenancePerMonth = maxMaintenancePerMonth;
            ExtraBufferDuration = extraBufferDuration;
            InitialMaintenanceBoost = initialMaintenanceBoost;
        }

        public static MaintenanceCosts PerMonth(int perMonth) => new MaintenanceCosts(ProductProto.Maintenance,
            new PartialQuantity(Fix32.FromInt(perMonth)), new PartialQuantity(Fix32.FromInt(perMonth)), 1, Percent.Zero);
    }

    public readonly struct MaintenanceStatus
    {
        public bool IsBroken { get; }
        public Fix32 MaintenancePointsCurrent { get; }
        public Fix32 MaintenancePointsMax { get; }
        public Percent CurrentBreakdownChance { get; }
        public int BrokenDurationDays { get; }

        public MaintenanceStatus(bool isBroken, Fix32 maintenancePointsCurrent, Fix32 maintenancePointsMax,
            Percent currentBreakdownChance, int brokenDurationDays)
        {
            IsBroken = isBroken;
            MaintenancePointsCurrent = maintenancePointsCurrent;
            MaintenancePointsMax = maintenancePointsMax;
            CurrentBreakdownChance = currentBreakdownChance;
            BrokenDurationDays = brokenDurationDays;
        }
    }

    public interface IMaintainedEntity : IEntity
    {
        MaintenanceCosts MaintenanceCosts { get; }
        EntityMaintenanceProvider Maintenance { get; }
    }

    /// <summary>Keeps an entity's maintenance points: at most one month's maintenance plus the
    /// extra buffer, read from the entity's costs when they change.</summary>
    public sealed class EntityMaintenanceProvider
    {
        private readonly IMaintainedEntity m_entity;
        public MaintenanceCosts Costs { get; private set; }
        public MaintenanceStatus Status { get; private set; }

        public EntityMaintenanceProvider(IMaintainedEntity entity)
        {
            m_entity = entity;
            Costs = entity.MaintenanceCosts;
            Fix32 max = maxPointsFor(Costs);
            Status = new MaintenanceStatus(false, max, max, Percent.Zero, 0);
        }

        /// <summary>Takes the status, with the points clamped to the maximum and the breakdown
        /// chance computed from them.</summary>
        public void SetMaintenanceStatus(MaintenanceStatus status)
        {
            Fix32 max = maxPointsFor(Costs);
            Fix32 current = Fix32.Min(status.MaintenancePointsCurrent, max);
            if (current < Fix32.Zero) current = Fix32.Zero;
            Status = new MaintenanceStatus(status.IsBroken, current, max, breakdownChance(current, max), status.BrokenDurationDays);
        }

        /// <summary>Reads the entity's costs again and recomputes the maximum points.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshMaintenanceCost()
        {
            Costs = m_entity.MaintenanceCosts;
            SetMaintenanceStatus(Status);
        }

        public void OnCostModifierChanged() => RefreshMaintenanceCost();

        private static Fix32 maxPointsFor(MaintenanceCosts costs) => costs.MaintenancePerMonth.Value * (1 + costs.ExtraBufferDuration);

        /// <summary>No chance while at least half full, rising to 100% when empty.</summary>
        private static Percent breakdownChance(Fix32 current, Fix32 max)
        {
            if (!max.IsPositive) return Percent.Zero;
            float fill = (float)(current.ToDouble() / max.ToDouble());
            return fill >= 0.5f ? Percent.Zero : Percent.FromFloat(1f - 2f * fill);
        }
    }
}

namespace Mafi.Core.Blueprints
{
    /// <summary>An entity's settings as stored in a blueprint.</summary>
    public sealed class EntityConfigData
    {
        private readonly Dictionary<string, int> m_ints = new();
        public void SetInt(string key, int value) => m_ints[key] = value;
        public int? GetInt(string key) => m_ints.TryGetValue(key, out int v) ? v : null;
    }

    /// <summary>Stand-in for the host's blueprint copy and paste.</summary>
    public static class BlueprintCopier
    {
        /// <summary>Copies the settings of one machine into a blueprint and pastes them onto another.</summary>
        public static EntityConfigData CopyPaste(Machine from, Machine to)
        {
            var data = new EntityConfigData();
            from.AddToConfig(data);
            to.ApplyConfig(data);
            return data;
        }
    }
}
