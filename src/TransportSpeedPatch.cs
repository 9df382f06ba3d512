using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Transports;

namespace BoostPP;

/// <summary>
/// Speed multipliers for belts and pipes, keyed by transport id. A postfix on the transport's
/// updateSpeed scales the per-tick speed it computes from the prototype, so the transport moves
/// its products that many times as fast; power, maintenance and belt inventory follow through
/// BoostCostPatch and BeltInventoryPatch, which read GetMultiplier.
/// </summary>
public static class TransportSpeedPatch
{
    private const string Feature = "Boost++ transport speed boost";
    private static readonly BoostMultiplierStore s_store = new BoostMultiplierStore("transport_speeds.txt");
    private static MethodInfo? s_updateSpeed;
    private static MethodInfo? s_updatePower;

    public static IReadOnlyDictionary<int, float> Multipliers => s_store.Values;

    public static void Apply(Harmony harmony)
    {
        const BindingFlags InstanceNonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
        // The postfix injects the field by name, so it is only installed when both exist.
        var field = BoostReflection.GetFieldOrWarn(typeof(Transport), "m_speedPerTick", InstanceNonPublic, Feature);
        var method = BoostReflection.GetMethodOrWarn(typeof(Transport), "updateSpeed", InstanceNonPublic, Feature);
        s_updatePower = BoostReflection.GetMethodOrWarn(typeof(Transport), "updatePowerConsumption", InstanceNonPublic, Feature);
        if (field == null || method == null) return;
        try {
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(TransportSpeedPatch), nameof(UpdateSpeedPostfix)));
            s_updateSpeed = method;
        }
        catch (Exception) { }
    }

    private static void UpdateSpeedPostfix(Transport __instance, ref float ___m_speedPerTick)
    {
        if (s_store.Values.Count == 0) return;
        float m = s_store.Get(__instance.Id.Value);
        if (m != 1f) ___m_speedPerTick *= m;
    }

    public static void SetSaveName(string gameName) => s_store.SetSaveName(gameName);
    public static void BeginBatch() => s_store.BeginBatch();
    public static void EndBatch() => s_store.EndBatch();
    public static float GetMultiplier(EntityId id) => s_store.Get(id.Value);

    public static void SetMultiplier(Transport transport, float multiplier)
    {
        s_store.Set(transport.Id.Value, multiplier);
        ApplyToTransport(transport);
        BoostInspectorPatch.RefreshAllForEntity(transport.Id);
        s_store.RefreshWindow();
    }

    /// <summary>Reads this save's file and puts the multipliers onto the transports that exist.</summary>
    public static void LoadSaved()
    {
        s_store.Load();
        foreach (Transport t in s_store.LiveEntities<Transport>(BoostHudManager.Instance.EntitiesManager)) ApplyToTransport(t);
    }

    /// <summary>Drops the ids that are no longer transports; writes the file only if one went.</summary>
    public static void CleanupStale(EntitiesManager entities)
    {
        var stale = new List<int>();
        foreach (int id in s_store.Values.Keys) {
            if (!entities.TryGetEntity<Transport>(new EntityId(id), out Transport? _)) stale.Add(id);
        }
        if (stale.Count == 0) return;
        foreach (int id in stale) s_store.Values.Remove(id);
        s_store.Save();
    }

    /// <summary>
    /// Recomputes the live speed (the postfix applies the stored multiplier) and the power
    /// consumption, so the consumer's demand follows the boost at once, and registers a belt's
    /// trajectory so its MaxProducts follows the boost without its inspector having been opened.
    /// </summary>
    private static void ApplyToTransport(Transport transport)
    {
        try {
            s_updateSpeed?.Invoke(transport, null);
            s_updatePower?.Invoke(transport, null);
            if (BeltInventoryPatch.IsBelt(transport)) BeltInventoryPatch.RegisterTrajectory(transport);
        }
        catch (Exception) { }
    }
}

/// <summary>
/// One id=multiplier store shared by TransportSpeedPatch and ThroughputBoostPatch: per-save
/// folder, legacy move from the base folder and whole-file rewrite on each change, the same
/// scheme as the other stores. 1.0 is not kept. Between BeginBatch and EndBatch the file is
/// written (and the window refreshed) once, at EndBatch.
/// </summary>
internal sealed class BoostMultiplierStore
{
    private readonly string m_fileName;
    private string? m_filePath;
    private int m_batchDepth;
    private bool m_saveDue;
    private bool m_refreshDue;
    public readonly Dictionary<int, float> Values = new Dictionary<int, float>();

    public BoostMultiplierStore(string fileName) { m_fileName = fileName; }

    public float Get(int id) => Values.TryGetValue(id, out float m) ? m : 1f;

    public void Set(int id, float multiplier)
    {
        // Multipliers come from whole percents, so anything within half a percent of 1.0 (or not a
        // usable positive number) means "not boosted".
        if (!IsBoost(multiplier))
            Values.Remove(id);
        else
            Values[id] = multiplier;
        Save();
    }

    private static bool IsBoost(float m) => m > 0f && !float.IsInfinity(m) && Math.Abs(m - 1f) >= 0.005f;

    public void SetSaveName(string gameName)
    {
        try {
            string folder = SanitizeFolderName(gameName);
            string saveDir = Path.Combine(BoostManager.BaseConfigDir, folder);
            if (folder.Length > 0) {
                // The base folder's file moves into the first save folder that has none.
                string oldFile = Path.Combine(BoostManager.BaseConfigDir, m_fileName);
                string newFile = Path.Combine(saveDir, m_fileName);
                if (File.Exists(oldFile) && !File.Exists(newFile)) {
                    // A failed move leaves the base file in place; this save is still switched to below.
                    try {
                        Directory.CreateDirectory(saveDir);
                        File.Move(oldFile, newFile);
                    }
                    catch (Exception) { }
                }
            }
            m_filePath = Path.Combine(saveDir, m_fileName);
        }
        catch (Exception) { }
    }

    /// <summary>Replaces the values with the file's; no file means nothing is boosted.</summary>
    public void Load()
    {
        Values.Clear();
        if (m_filePath == null || !File.Exists(m_filePath)) return;
        try {
            foreach (string line in File.ReadAllLines(m_filePath)) {
                // Malformed lines and values that are no boost are skipped; a repeated id keeps its last kept value.
                int sep = line.IndexOf('=');
                if (sep > 0
                    && int.TryParse(line.Substring(0, sep), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)
                    && float.TryParse(line.Substring(sep + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float m)
                    && IsBoost(m))
                    Values[id] = m;
            }
        }
        catch (Exception) { }
    }

    /// <summary>The existing entities of type T among the stored ids.</summary>
    public List<T> LiveEntities<T>(EntitiesManager entities) where T : class, IEntity
    {
        var live = new List<T>();
        foreach (int id in Values.Keys)
            if (entities.TryGetEntity(new EntityId(id), out T? e)) live.Add(e!);
        return live;
    }

    public void BeginBatch() => m_batchDepth++;

    public void EndBatch()
    {
        if (--m_batchDepth > 0) return;
        if (m_saveDue) Save();
        if (m_refreshDue) RefreshWindow();
    }

    public void RefreshWindow()
    {
        m_refreshDue = m_batchDepth > 0;
        if (!m_refreshDue) BoostHudManager.Instance?.RefreshWindowNow();
    }

    public void Save()
    {
        m_saveDue = m_batchDepth > 0;
        if (m_saveDue || m_filePath == null) return;
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(m_filePath)!);
            var lines = new List<string>(Values.Count);
            foreach (var kv in Values)
                lines.Add(kv.Key.ToString(CultureInfo.InvariantCulture) + "=" + kv.Value.ToString(CultureInfo.InvariantCulture));
            File.WriteAllLines(m_filePath, lines);
        }
        catch (Exception) { }
    }

    private static string SanitizeFolderName(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name.Trim();
    }
}
