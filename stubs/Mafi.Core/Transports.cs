// Stand-in for the host game's belts, pipes, sorters, lifts and connectors (Mafi.Core assembly).
// Not the game's code: written from the calls the mod in src/ makes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.ElectricPower;
using Mafi.Core.Maintenance;
using Mafi.Core.Ports;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Products
{
    /// <summary>The kind of product a port or transport carries.</summary>
    public sealed record ProductType(string Name);

    public class ProductProto : Proto
    {
        public static readonly ProductProto Maintenance = new ProductProto("Maintenance1", "Maintenance I");
        public ProductProto(string id, string name) : base(id, name) { }
    }

    // The product kinds; the mod uses only their ProductType (no product of these kinds is built).
    public static class CountableProductProto { public static readonly ProductType ProductType = new ProductType("Countable"); }
    public static class FluidProductProto { public static readonly ProductType ProductType = new ProductType("Fluid"); }
    public static class MoltenProductProto { public static readonly ProductType ProductType = new ProductType("Molten"); }
}

namespace Mafi.Core.Ports
{
    /// <summary>What the ports of an entity accept.</summary>
    public sealed class IoPortShapeProto
    {
        public ProductType AllowedProductType { get; }
        public IoPortShapeProto(ProductType allowedProductType) { AllowedProductType = allowedProductType; }
    }

    public interface IEntityWithPorts : IEntity
    {
        /// <summary>Takes as many of the products as there is room for; returns the rest.</summary>
        Quantity ReceiveAsMuchAsFromPort(Quantity quantity);
    }

    public interface IEntityWithPortsEarlyExit : IEntityWithPorts
    {
        /// <summary>Whether a product could be received now.</summary>
        bool CouldReceiveFromPortEarlyExit();
    }
}

namespace Mafi.Core.Factory.Transports
{
    public sealed class TransportProto : StaticEntityProto
    {
        /// <summary>Waypoints kept between two products on the transport.</summary>
        public int ProductSpacingWaypoints = 10;
        /// <summary>Waypoints a product moves per tick.</summary>
        public float SpeedPerTick = 2f;
        public IoPortShapeProto PortsShape;
        /// <summary>Power per tile of length.</summary>
        public Electricity BaseElectricityCost = new Electricity(1);

        public TransportProto(string id, string name, ProductType productType) : base(id, name, 0, 0, 1, 0)
            => PortsShape = new IoPortShapeProto(productType);

        /// <summary>Products per tick at full speed.</summary>
        public PartialQuantity ThroughputPerTick => new PartialQuantity(Fix32.FromFloat(SpeedPerTick / ProductSpacingWaypoints));

        public Electricity GetElectricityConsumption(RelTile1f trajectoryLength) =>
            new Electricity((int)Math.Ceiling(BaseElectricityCost.Value * trajectoryLength.Value));
    }

    /// <summary>A straight transport path with <see cref="WaypointsPerTile"/> waypoints per tile.</summary>
    public sealed class TransportTrajectory
    {
        public const int WaypointsPerTile = 10;
        public TransportProto TransportProto { get; }
        public Tile3f[] Waypoints { get; }
        public RelTile1f TrajectoryLength { get; }
        public Tile3i CenterTile { get; }

        public TransportTrajectory(TransportProto proto, Tile3i start, Tile3i end)
        {
            TransportProto = proto;
            int dx = end.X - start.X, dy = end.Y - start.Y, dz = end.Z - start.Z;
            float length = MathF.Max(1f, MathF.Sqrt(dx * dx + dy * dy + dz * dz));
            TrajectoryLength = new RelTile1f(length);
            int count = (int)MathF.Round(length * WaypointsPerTile);
            Waypoints = new Tile3f[count];
            for (int i = 0; i < count; i++)
            {
                float t = count == 1 ? 0f : i / (float)(count - 1);
                Waypoints[i] = new Tile3f(start.X + dx * t, start.Y + dy * t, start.Z + dz * t);
            }
            CenterTile = new Tile3i((start.X + end.X) / 2, (start.Y + end.Y) / 2, (start.Z + end.Z) / 2);
        }

        /// <summary>Products the trajectory holds: waypoints divided by spacing, rounded up.</summary>
        public int MaxProducts
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => (Waypoints.Length + TransportProto.ProductSpacingWaypoints - 1) / TransportProto.ProductSpacingWaypoints;
        }
    }

    /// <summary>A belt or pipe: products enter at the start and move towards the end.</summary>
    public class Transport : StaticEntity, IEntityWithSimUpdate, IEntityWithPortsEarlyExit, IElectricityConsumingEntity, IMaintainedEntity
    {
        private float m_speedPerTick;
        private bool m_ignorePower;
        private Electricity m_powerRequired;
        /// <summary>Positions (in waypoints) of the products, the front one first.</summary>
        private readonly List<float> m_products = new List<float>();

        public TransportProto Prototype { get; }
        public TransportTrajectory Trajectory { get; }
        public int ProductsDelivered { get; private set; }

        public Transport(EntityId id, TransportTrajectory trajectory) : base(id, trajectory.CenterTile)
        {
            Prototype = trajectory.TransportProto;
            Trajectory = trajectory;
            m_ignorePower = true; // empty
            updateSpeed();
            updatePowerConsumption();
            initConsumers();
        }

        /// <summary>Zero while the transport is idle (empty).</summary>
        public Electricity PowerRequired { [MethodImpl(MethodImplOptions.NoInlining)] get => m_powerRequired; }
        public MaintenanceCosts MaintenanceCosts { [MethodImpl(MethodImplOptions.NoInlining)] get => Prototype.Maintenance; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void updateSpeed() => m_speedPerTick = Prototype.SpeedPerTick;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void updatePowerConsumption()
        {
            m_powerRequired = m_ignorePower ? Electricity.Zero : Prototype.GetElectricityConsumption(Trajectory.TrajectoryLength);
            ElectricityConsumer?.OnPowerRequiredChanged();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        Quantity IEntityWithPorts.ReceiveAsMuchAsFromPort(Quantity quantity)
        {
            int taken = 0;
            while (taken < quantity.Value && m_products.Count < Trajectory.MaxProducts
                && (m_products.Count == 0 || m_products[m_products.Count - 1] >= Prototype.ProductSpacingWaypoints))
            {
                m_products.Add(0f);
                taken++;
            }
            return new Quantity(quantity.Value - taken);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool IEntityWithPortsEarlyExit.CouldReceiveFromPortEarlyExit() =>
            m_products.Count < Trajectory.MaxProducts
            && (m_products.Count == 0 || m_products[m_products.Count - 1] >= Prototype.ProductSpacingWaypoints);

        /// <summary>Moves every product forward by the speed, keeping the spacing to the one ahead;
        /// products past the last waypoint leave the transport.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void tryMoveProducts()
        {
            float ahead = float.MaxValue;
            for (int i = 0; i < m_products.Count;)
            {
                float pos = Math.Min(m_products[i] + m_speedPerTick, ahead - Prototype.ProductSpacingWaypoints);
                ahead = pos;
                if (pos >= Trajectory.Waypoints.Length)
                {
                    m_products.RemoveAt(i);
                    ProductsDelivered++;
                    continue;
                }
                m_products[i] = pos;
                i++;
            }
        }

        void IEntityWithSimUpdate.SimUpdate()
        {
            tryMoveProducts();
            bool idle = m_products.Count == 0;
            if (idle != m_ignorePower)
            {
                m_ignorePower = idle;
                updatePowerConsumption();
            }
        }
    }
}

namespace Mafi.Core.Factory.Sorters
{
    public sealed class SorterProto : Proto
    {
        public int ThroughputPerTick = 4;
        public SorterProto(string id, string name) : base(id, name) { }
    }

    /// <summary>Passes queued products on, at most its throughput per tick.</summary>
    public class Sorter : StaticEntity, IEntityWithSimUpdate
    {
        private int m_throughputPerTick;
        private int m_queued;
        public SorterProto Prototype { get; }
        public int ProductsPassed { get; private set; }
        public Sorter(EntityId id, SorterProto proto, Tile3i tile) : base(id, tile) { Prototype = proto; updateThroughput(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void updateThroughput() => m_throughputPerTick = Prototype.ThroughputPerTick;
        /// <summary>Stand-in: queues products to pass.</summary>
        public void AddInput(int count) => m_queued += count;
        void IEntityWithSimUpdate.SimUpdate() { int n = Math.Min(m_throughputPerTick, m_queued); m_queued -= n; ProductsPassed += n; }
    }
}

namespace Mafi.Core.Factory.Lifts
{
    public sealed class LiftProto : Proto
    {
        public int ThroughputPerTick = 4;
        public LiftProto(string id, string name) : base(id, name) { }
    }

    /// <summary>Passes queued products on, at most its throughput per tick.</summary>
    public class Lift : StaticEntity, IEntityWithSimUpdate
    {
        private int m_throughputPerTick;
        private int m_queued;
        public LiftProto Prototype { get; }
        public int ProductsPassed { get; private set; }
        public Lift(EntityId id, LiftProto proto, Tile3i tile) : base(id, tile) { Prototype = proto; updateThroughput(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void updateThroughput() => m_throughputPerTick = Prototype.ThroughputPerTick;
        /// <summary>Stand-in: queues products to pass.</summary>
        public void AddInput(int count) => m_queued += count;
        void IEntityWithSimUpdate.SimUpdate() { int n = Math.Min(m_throughputPerTick, m_queued); m_queued -= n; ProductsPassed += n; }
    }
}

namespace Mafi.Core.Factory.Zippers
{
    public sealed class MiniZipperProto : Proto
    {
        public int ThroughputPerTick = 4;
        public MiniZipperProto(string id, string name) : base(id, name) { }
    }

    /// <summary>A connector: passes queued products on, at most its throughput per tick.</summary>
    public class MiniZipper : StaticEntity, IEntityWithSimUpdate
    {
        private int m_throughputPerTick;
        private int m_queued;
        public MiniZipperProto Prototype { get; }
        public int ProductsPassed { get; private set; }
        public MiniZipper(EntityId id, MiniZipperProto proto, Tile3i tile) : base(id, tile) { Prototype = proto; updateThroughput(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void updateThroughput() => m_throughputPerTick = Prototype.ThroughputPerTick;
        /// <summary>Stand-in: queues products to pass.</summary>
        public void AddInput(int count) => m_queued += count;
        void IEntityWithSimUpdate.SimUpdate() { int n = Math.Min(m_throughputPerTick, m_queued); m_queued -= n; ProductsPassed += n; }
    }
}
