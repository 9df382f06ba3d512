// Stand-in for the host game's UI (assembly Mafi.Unity), written from the mod's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Buildings.Offices;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.Waste;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Lifts;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Sorters;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

namespace Mafi.Unity.Ui
{
    /// <summary>
    /// Opens the inspector window of a clicked entity. One inspector per entity kind, built the first time
    /// it is needed; only one is shown at a time. While one is shown, Escape closes it.
    /// </summary>
    public class InspectorsManager : IRootEscapeHandler
    {
        private readonly UiRoot m_uiRoot;
        private readonly IRootEscapeManager m_escapeManager;
        private readonly Dictionary<Type, EntityInspector> m_inspectors = new();
        private EntityInspector m_active;
        private bool m_escRegistered;

        public InspectorsManager(UiRoot uiRoot, IRootEscapeManager escapeManager)
        {
            m_uiRoot = uiRoot;
            m_escapeManager = escapeManager;
        }

        /// <summary>Opens the inspector for the entity's kind, set to that entity. False for a kind without inspector.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryActivate(IEntity entity)
        {
            Type type = entity switch
            {
                OreSortingPlant => typeof(OreSortingPlantInspector),
                OfficeBuilding => typeof(OfficeBuildingInspector),
                WasteSortingPlant => typeof(WasteSortingPlantInspector),
                Machine => typeof(MachineInspector),
                Transport => typeof(TransportInspector),
                MiniZipper => typeof(MiniZipperInspector),
                Lift => typeof(LiftInspector),
                Sorter => typeof(SorterInspector),
                _ => null,
            };
            if (type == null) return false;
            if (!m_inspectors.TryGetValue(type, out EntityInspector inspector))
            {
                inspector = (EntityInspector)Activator.CreateInstance(type);
                inspector.OnCloseStart += onInspectorClosing;
                m_inspectors.Add(type, inspector);
            }
            EntityInspector previous = m_active;
            m_active = inspector;
            if (previous != null && previous != inspector) previous.Close();
            inspector.m_entity = entity;
            inspector.Open(m_uiRoot);
            inspector.Activate();
            if (!m_escRegistered)
            {
                m_escapeManager.AddRootEscapeHandler(this);
                m_escRegistered = true;
            }
            return true;
        }

        public IEntity GetFirstActiveEntityOrNull() => m_active?.Entity;

        public bool OnEscape()
        {
            if (m_active == null) return false;
            m_active.Close();
            return true;
        }

        private void onInspectorClosing(Window window)
        {
            if (window != m_active) return;
            m_active = null;
            if (m_escRegistered)
            {
                m_escapeManager.ClearRootEscapeHandler(this);
                m_escRegistered = false;
            }
        }
    }

    /// <summary>
    /// An inspector window showing one entity; its panels are added with AddPanelWithHeader. Each kind's
    /// Activate shows the current entity (prototype name and id in the title).
    /// </summary>
    public abstract class EntityInspector : Window
    {
        internal IEntity m_entity;

        public IEntity Entity => m_entity;

        protected EntityInspector(string kind) : base(UiText.From(kind)) => WindowSize(520, 460);

        public PanelWithHeader AddPanelWithHeader(params UiComponent[] content)
        {
            var panel = new PanelWithHeader(content);
            Body.Add(panel);
            return panel;
        }

        public abstract void Activate();

        protected void ShowEntity(Proto proto) => SetTitle(proto.Strings.Name + " #" + m_entity.Id.Value);

        /// <summary>At the right of the screen.</summary>
        protected override Vector2 InitialPosition(float width, float height)
            => new(Mathf.Max(0f, Screen.width - width - 20f), 100f);
    }

    public class MachineInspector : EntityInspector
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MachineInspector() : base("Machine") { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Activate() => ShowEntity(((Machine)Entity).Prototype);
    }

    public class OreSortingPlantInspector : EntityInspector
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public OreSortingPlantInspector() : base("Ore sorting plant") { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Activate() => ShowEntity(((OreSortingPlant)Entity).Prototype);
    }

    public class OfficeBuildingInspector : EntityInspector
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public OfficeBuildingInspector() : base("Office") { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Activate() => ShowEntity(((OfficeBuilding)Entity).Prototype);
    }

    public class WasteSortingPlantInspector : EntityInspector
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WasteSortingPlantInspector() : base("Waste sorting plant") { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Activate() => ShowEntity(((WasteSortingPlant)Entity).Prototype);
    }

    public class MiniZipperInspector : EntityInspector
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MiniZipperInspector() : base("Connector") { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Activate() => ShowEntity(((MiniZipper)Entity).Prototype);
    }

    public class LiftInspector : EntityInspector
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LiftInspector() : base("Lift") { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Activate() => ShowEntity(((Lift)Entity).Prototype);
    }

    public class SorterInspector : EntityInspector
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SorterInspector() : base("Sorter") { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Activate() => ShowEntity(((Sorter)Entity).Prototype);
    }

    /// <summary>A transport's inspector, with a tile showing its maximum throughput per minute.</summary>
    public class TransportInspector : EntityInspector
    {
        private readonly MaxThroughputInfo m_maxThroughput = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TransportInspector() : base("Transport")
            => AddPanelWithHeader(m_maxThroughput).Title(UiText.From("Throughput"));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Activate()
        {
            var transport = (Transport)Entity;
            ShowEntity(transport.Prototype);
            double perMinute = transport.Prototype.ThroughputPerTick.Value.ToDouble() * 600.0;
            m_maxThroughput.Value(UiText.From(((int)perMinute).ToString()));
        }
    }

    /// <summary>A tile: "Max throughput" and its value.</summary>
    public class MaxThroughputInfo : Row
    {
        private readonly Label m_value = new(default);

        public MaxThroughputInfo() : base(new Px(8))
        {
            Add(new Label(UiText.From("Max throughput / 60s:")));
            Add(m_value);
        }

        public MaxThroughputInfo Value(LocStrFormatted value)
        {
            m_value.Value(value);
            return this;
        }
    }
}
