using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Lifts;
using Mafi.Core.Factory.Sorters;
using Mafi.Core.Factory.Zippers;

namespace BoostPP;

/// <summary>
/// Throughput multipliers for sorters, lifts and connectors (Sorter, Lift, MiniZipper), keyed by
/// entity id. A postfix on each type's updateThroughput scales the per-tick throughput it
/// computes from the prototype. Stored in throughput_boosts.txt with the same scheme as
/// TransportSpeedPatch.
/// </summary>
public static class ThroughputBoostPatch
{
    private const string Feature = "Boost++ sorter/lift/connector throughput boost";
    private static readonly BoostMultiplierStore s_store = new BoostMultiplierStore("throughput_boosts.txt");
    /// <summary>updateThroughput of each patched type, invoked to put a changed multiplier into effect.</summary>
    private static readonly Dictionary<Type, MethodInfo> s_updateMethods = new Dictionary<Type, MethodInfo>();

    public static IReadOnlyDictionary<int, float> Multipliers => s_store.Values;

    public static void Apply(Harmony harmony)
    {
        const BindingFlags InstanceNonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
        // Each type is patched on its own: a missing member skips only that type.
        foreach (Type type in new[] { typeof(Sorter), typeof(Lift), typeof(MiniZipper) }) {
            var field = BoostReflection.GetFieldOrWarn(type, "m_throughputPerTick", InstanceNonPublic, Feature);
            var method = BoostReflection.GetMethodOrWarn(type, "updateThroughput", InstanceNonPublic, Feature);
            if (field == null || method == null) continue;
            try {
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(ThroughputBoostPatch), nameof(UpdateThroughputPostfix)));
                s_updateMethods[type] = method;
            }
            catch (Exception) { }
        }
    }

    private static void UpdateThroughputPostfix(object __instance, ref int ___m_throughputPerTick)
    {
        if (s_store.Values.Count == 0 || __instance is not IEntity entity) return;
        float m = s_store.Get(entity.Id.Value);
        // Rounded to the nearest whole product: 4 per tick at 150% gives 6.
        if (m != 1f) ___m_throughputPerTick = (int)Math.Round(___m_throughputPerTick * m, MidpointRounding.AwayFromZero);
    }

    public static void SetSaveName(string gameName) => s_store.SetSaveName(gameName);
    public static void LoadSaved() => s_store.Load();
    public static void BeginBatch() => s_store.BeginBatch();
    public static void EndBatch() => s_store.EndBatch();
    public static float GetMultiplier(EntityId id) => s_store.Get(id.Value);

    public static void SetMultiplier(IEntity entity, float multiplier)
    {
        s_store.Set(entity.Id.Value, multiplier);
        ApplyToEntity(entity);
        BoostInspectorPatch.RefreshAllForEntity(entity.Id);
        s_store.RefreshWindow();
    }

    /// <summary>Puts the loaded multipliers onto the live entities (call after LoadSaved).</summary>
    public static void ApplyToLoadedEntities(EntitiesManager entities)
    {
        foreach (IEntity e in s_store.LiveEntities<IEntity>(entities)) ApplyToEntity(e);
    }

    private static void ApplyToEntity(IEntity entity)
    {
        // Walks up from the runtime type so a subclass of a patched type is found too.
        for (Type? t = entity.GetType(); t != null; t = t.BaseType) {
            if (!s_updateMethods.TryGetValue(t, out var method)) continue;
            try { method.Invoke(entity, null); } catch (Exception) { }
            return;
        }
    }
}
