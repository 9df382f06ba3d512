// Stand-in for the host game's entities, prototypes and their manager (Mafi.Core assembly).
// Not the game's code: written from the calls the mod in src/ makes.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Factory.ComputingPower;
using Mafi.Core.Factory.ElectricPower;
using Mafi.Core.Maintenance;
using Mafi.Core.Prototypes;
using Mafi.Localization;

namespace Mafi.Core
{
    public readonly struct EntityId
    {
        public readonly int Value;
        public EntityId(int value) { Value = value; }
        public override bool Equals(object obj) => obj is EntityId e && e.Value == Value;
        public override int GetHashCode() => Value;
        public static bool operator ==(EntityId a, EntityId b) => a.Value == b.Value;
        public static bool operator !=(EntityId a, EntityId b) => a.Value != b.Value;
        public override string ToString() => "#" + Value;
    }

    /// <summary>Counts sim ticks down. A class, so every holder sees the same countdown.</summary>
    public sealed class TickTimer
    {
        public int Ticks { get; private set; }
        public bool IsFinished => Ticks <= 0;
        public void Start(int ticks) => Ticks = ticks;
        /// <summary>One tick less; never below zero. Whoever owns the timer checks IsFinished.</summary>
        public void DecrementOnly() { if (Ticks > 0) Ticks--; }
    }
}

namespace Mafi.Core.Prototypes
{
    /// <summary>Base of every prototype: the data an entity is built from.</summary>
    public class Proto
    {
        public readonly record struct ID(string Value);
        public readonly struct Str
        {
            public readonly LocStr Name;
            public Str(LocStr name) { Name = name; }
        }

        public ID Id { get; }
        public Str Strings { get; }
        public Proto(string id, string name) { Id = new ID(id); Strings = new Str(new LocStr(name)); }
        public override string ToString() => Id.Value;
    }

    /// <summary>All prototypes by id. Stand-in: filled with the default prototypes on creation.</summary>
    public sealed class ProtosDb
    {
        private readonly Dictionary<string, Proto> m_protos = new();
        public ProtosDb() { foreach (Proto p in DefaultProtos.All()) Add(p); }
        public void Add(Proto proto) => m_protos[proto.Id.Value] = proto;
        public T Get<T>(string id) where T : Proto => m_protos.TryGetValue(id, out Proto p) && p is T t ? t : throw new KeyNotFoundException($"No {typeof(T).Name} '{id}'.");
    }

    public sealed class ProtoRegistrator
    {
        public Mafi.Core.Mods.IMod ActiveMod { get; }
        public ProtosDb PrototypesDb { get; }
        public ProtoRegistrator(Mafi.Core.Mods.IMod activeMod, ProtosDb protosDb) { ActiveMod = activeMod; PrototypesDb = protosDb; }
    }
}

namespace Mafi.Core.Entities
{
    public interface IEntity
    {
        EntityId Id { get; }
    }

    public interface IEntityWithSimUpdate : IEntity
    {
        void SimUpdate();
    }

    /// <summary>An entity drawn in the world (can be highlighted and picked).</summary>
    public interface IRenderedEntity : IEntity { }

    public abstract class Entity : IEntity
    {
        public EntityId Id { get; }
        protected Entity(EntityId id) { Id = id; }
        public override string ToString() => GetType().Name + " " + Id;
    }

    public interface IEntitiesManager
    {
        IReadOnlyList<T> GetAllEntitiesOfType<T>() where T : class;
        bool TryGetEntity<T>(EntityId id, out T entity) where T : class;
    }

    /// <summary>Holds the world's entities. Stand-in: the host adds them and steps the simulation.</summary>
    public sealed class EntitiesManager : IEntitiesManager
    {
        private readonly List<IEntity> m_entities = new();
        private readonly Dictionary<EntityId, IEntity> m_byId = new();

        public event Action<IEntity> EntityRemoved;

        public void AddEntity(IEntity entity)
        {
            if (m_byId.ContainsKey(entity.Id)) throw new InvalidOperationException($"Entity id {entity.Id} is already used.");
            m_entities.Add(entity);
            m_byId.Add(entity.Id, entity);
        }

        public bool RemoveEntity(IEntity entity)
        {
            if (!m_byId.TryGetValue(entity.Id, out IEntity held) || held != entity) return false;
            m_byId.Remove(entity.Id);
            m_entities.Remove(entity);
            EntityRemoved?.Invoke(entity);
            return true;
        }

        public IReadOnlyList<T> GetAllEntitiesOfType<T>() where T : class => m_entities.OfType<T>().ToList();

        public bool TryGetEntity<T>(EntityId id, out T entity) where T : class
        {
            entity = m_byId.TryGetValue(id, out IEntity e) ? e as T : null;
            return entity != null;
        }

        /// <summary>Stand-in: one simulation tick, SimUpdate of every entity in the order added.</summary>
        public void SimStep()
        {
            foreach (IEntity e in m_entities.ToList())
                if (e is IEntityWithSimUpdate s && m_byId.ContainsKey(e.Id)) s.SimUpdate();
        }
    }
}

namespace Mafi.Core.Entities.Static
{
    public interface IStaticEntity : IEntity
    {
        Tile3i CenterTile { get; }
    }

    /// <summary>Prototype of a building: what it costs to run.</summary>
    public class StaticEntityProto : Proto
    {
        public Electricity ElectricityConsumed;
        public int Workers;
        public MaintenanceCosts Maintenance;
        public Computing ComputingConsumed;

        public StaticEntityProto(string id, string name, int electricityKw, int workers, int maintenancePerMonth, int computing)
            : base(id, name)
        {
            ElectricityConsumed = new Electricity(electricityKw);
            Workers = workers;
            Maintenance = MaintenanceCosts.PerMonth(maintenancePerMonth);
            ComputingConsumed = new Computing(computing);
        }
    }

    /// <summary>An entity placed in the world, with its power and computing consumers and its
    /// maintenance, set up by <see cref="initConsumers"/> at the end of the derived constructor.</summary>
    public abstract class StaticEntity : Entity, IStaticEntity, IRenderedEntity
    {
        private Option<ElectricityConsumer> m_electricityConsumer;
        private Option<ComputingConsumer> m_computingConsumer;

        public Tile3i CenterTile { get; }
        public EntityMaintenanceProvider Maintenance { get; private set; }
        public ElectricityConsumer ElectricityConsumer => m_electricityConsumer.ValueOrNull;
        public ComputingConsumer ComputingConsumer => m_computingConsumer.ValueOrNull;

        protected StaticEntity(EntityId id, Tile3i centerTile) : base(id) { CenterTile = centerTile; }

        protected void initConsumers()
        {
            if (this is IElectricityConsumingEntity e) m_electricityConsumer = Option<ElectricityConsumer>.Create(new ElectricityConsumer(e));
            if (this is IComputingConsumingEntity c) m_computingConsumer = Option<ComputingConsumer>.Create(new ComputingConsumer(c));
            if (this is IMaintainedEntity m) Maintenance = new EntityMaintenanceProvider(m);
        }
    }
}
