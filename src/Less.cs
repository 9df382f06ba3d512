using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Offices;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.Waste;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Maintenance;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

#nullable enable

namespace BoostPP;

///<summary> 🛠️ UTILITY </summary>
internal static class BoostKeyEventHelpers {
    /// <summary>
    /// Stops key events here so they do not travel further up the UI tree while typing.
    /// </summary>
    public static void StopKeyDown(KeyDownEvent evt) => evt.StopPropagation();
    public static void StopKeyUp(KeyUpEvent evt) => evt.StopPropagation();

    /// <summary>Strips the panel's "Enter" bindings but lets typing through.</summary>
    public static void StopKeyDownPreventEnter(KeyDownEvent evt) {
        if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) {
            evt.PreventDefault();
        }
        evt.StopPropagation();
    }

    /// <summary>Stops propagation and also commits the TextField when Enter is pressed.</summary>
    public static void CommitOnEnter(KeyDownEvent evt) {
        if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) {
            evt.PreventDefault();
            (evt.target as VisualElement)?.Blur();
        }
        evt.StopPropagation();
    }
}

///<summary> 💪 FUNCTIONAL </summary>
public static class BoostManager {

    /// <summary> Call before Load however the game name is available. </summary>
    public static void SetSaveName(string gameName) {
        try {
            string safeName = SanitizeFolderName(gameName);
            string newDir = Path.Combine(BaseConfigDir, safeName);
            // A name that sanitizes to empty skips the migration.
            if (safeName.Length > 0) {
                // A save became available (we're now in a game, or a new one was started):
                // migrate boosts left in the base folder by the pre-naming version.
                string oldFile = Path.Combine(BaseConfigDir, "boosts.txt");
                string newFile = Path.Combine(newDir, "boosts.txt");
                // Migrates only when the save has no file yet, so existing per-save settings are
                // never overwritten; the base file is moved, so only the first named save receives
                // it.
                if (File.Exists(oldFile) && !File.Exists(newFile)) {
                    // A failed move leaves the base file in place; this save is still switched to below.
                    try {
                        Directory.CreateDirectory(newDir);
                        File.Move(oldFile, newFile);
                    } catch (Exception) { }
                }
            }
            ConfigDir = newDir;
            BoostsFile = Path.Combine(ConfigDir, "boosts.txt");
        } catch (Exception) { /* keep the current save's settings unchanged */ }
    }

    public static IReadOnlyDictionary<EntityId, Percent> BoostDict => s_boostDict;
    private static readonly Dictionary<EntityId, Percent> s_boostDict = new();
    /// <summary>
    /// Extra fractional progress per office and waste sorter, keyed by the raw id value; after each
    /// tick the stored value is below 1.
    /// </summary>
    private static readonly Dictionary<int, float> s_officeAccumulators = new();
    private static readonly Dictionary<int, float> s_wasteAccumulators = new();
    internal static readonly string BaseConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Captain of Industry", "Mods", "boost-plus-plus", "Saved Settings");
    // Per-save file; re-pointed by SetSaveName once the save is known (loaded before any game starts).
    private static string ConfigDir = BaseConfigDir;
    /// <summary>
    /// Static initializers run in text order, so BaseConfigDir and ConfigDir must stay declared
    /// above this line; moved below it, this path would be built from null and the type initializer
    /// would throw.
    /// </summary>
    private static string BoostsFile = Path.Combine(ConfigDir, "boosts.txt");

    private static IEntitiesManager? s_entitiesManager;
    private static FieldInfo? s_machineSpeedBase;
    private static MethodInfo? s_machineUpdateSpeed;
    private static MethodInfo? s_oreSorterUpdateCapacity;
    private static PropertyInfo? s_oreSorterSortedPerDuration;
    private static FieldInfo? s_officeRecipeStepsLeft;
    private static MethodInfo? s_tickTimerDecrementOnly;
    private static PropertyInfo? s_officeFocusPointsLastTick;
    private static FieldInfo? s_wasteRecyclingTimer;
    private static MethodInfo? s_wasteTimerDecrementOnly;
    private static object? s_workersManager;
    private static MethodInfo? s_returnWorkersMethod;
    /// <summary>
    /// True only while LoadAndApply runs; read by TryRefreshMaintenance.
    /// </summary>
    private static bool s_isInitialLoad = false;
    private static readonly List<EntityId> s_pendingApply = new();

    public static void Initialize(DependencyResolver resolver) {
        s_entitiesManager = resolver.Resolve<IEntitiesManager>();
        const BindingFlags InstanceNonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
        const BindingFlags InstanceAll = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        // Any lookup may come back null; the feature needing it is then skipped while the others
        // keep working.
        s_machineSpeedBase = BoostReflection.GetFieldOrWarn(typeof(Machine), "m_speedFactorBase", InstanceNonPublic, "Boost++ machine speed multiplier");
        s_machineUpdateSpeed = BoostReflection.GetMethodOrWarn(typeof(Machine), "updateSpeedFactor", InstanceNonPublic, "Boost++ machine speed multiplier");

        s_oreSorterUpdateCapacity = BoostReflection.GetMethodOrWarn(typeof(OreSortingPlant), "updateCapacity", InstanceNonPublic, "Boost++ ore sorter boost");
        s_oreSorterSortedPerDuration = BoostReflection.GetPropertyOrWarn(typeof(OreSortingPlant), "SortedPerDuration", InstanceAll, "Boost++ ore sorter boost");

        s_officeRecipeStepsLeft = BoostReflection.GetFieldOrWarn(typeof(OfficeBuilding), "m_recipeStepsLeft", InstanceNonPublic, "Boost++ office boost");
        // DecrementOnly is looked up on the field's own type, so it is searched only when the
        // field exists.
        if (s_officeRecipeStepsLeft != null) {
            s_tickTimerDecrementOnly = BoostReflection.GetMethodOrWarn(s_officeRecipeStepsLeft.FieldType, "DecrementOnly", InstanceAll, "Boost++ office boost (TickTimer.DecrementOnly)");
        }
        s_officeFocusPointsLastTick = BoostReflection.GetPropertyOrWarn(typeof(OfficeBuilding), "FocusPointsLastTick", InstanceAll, "Boost++ office focus scaling");

        s_wasteRecyclingTimer = BoostReflection.GetFieldOrWarn(typeof(WasteSortingPlant), "m_recyclingTimer", InstanceNonPublic, "Boost++ waste sorter boost");
        if (s_wasteRecyclingTimer != null) {
            s_wasteTimerDecrementOnly = BoostReflection.GetMethodOrWarn(s_wasteRecyclingTimer.FieldType, "DecrementOnly", InstanceAll, "Boost++ waste sorter boost (TickTimer.DecrementOnly)");
        }

        try {
            Type? workersManagerType = BoostReflection.GetTypeOrWarn("Mafi.Core.Population.WorkersManager, Mafi.Core", "Boost++ worker reassignment");
            if (workersManagerType != null) {
                // Resolve is found by reflection because WorkersManager is only known as a Type
                // here; the parameterless overload is made generic for it.
                MethodInfo? resolveGeneric = resolver.GetType().GetMethod("Resolve", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (resolveGeneric != null) {
                    s_workersManager = resolveGeneric.MakeGenericMethod(workersManagerType).Invoke(resolver, null);
                    s_returnWorkersMethod = BoostReflection.GetMethodOrWarn(s_workersManager?.GetType(), "ReturnWorkersVoluntarily", InstanceAll, "Boost++ worker reassignment");
                }
            }
        } catch (Exception) { /* no worker reassignment support in this game version */ }

        // Every machine starts at 100%; a machine keeps a boost only when one is applied again
        // from the boost list.
        ResetAllMachinesToDefault();
    }

    /// <summary>
    /// Safety net: tells Mafi's maintenance provider about any entity loaded with more repair points
    /// than its maximum (a boost-rate loss that never got recomputed), which left UI panels and
    /// conveyor drawing in a frozen state.
    /// </summary>
    public static void SanitizeMaintenanceOnLoad() {
        if (s_entitiesManager == null) return;
        int fixedCount = 0;
        try {
            foreach (IMaintainedEntity maintainedEntity in s_entitiesManager.GetAllEntitiesOfType<IMaintainedEntity>()) {
                // A try per entity, so one failing provider does not stop the scan.
                try {
                    // Resolves the provider through the interface, so it also works when the
                    // provider type is `internal` inside another game assembly (e.g. Conveyors).
                    EntityMaintenanceProvider? provider = maintainedEntity.Maintenance as EntityMaintenanceProvider;
                    if (provider == null) continue;
                    MaintenanceStatus status = provider.Status;
                    // Only entities with more points than their maximum are touched; points become
                    // the maximum while the broken flag, breakdown chance and broken duration
                    // carry over.
                    if (status.MaintenancePointsCurrent <= status.MaintenancePointsMax) continue;
                    // Re-setting the status re-runs the points clamp and recomputes the breakdown chance.
                    provider.SetMaintenanceStatus(new MaintenanceStatus(
                        status.IsBroken, status.MaintenancePointsMax,
                        status.MaintenancePointsMax, status.CurrentBreakdownChance, status.BrokenDurationDays));
                    fixedCount++;
                } catch { }
            }
        } catch (Exception) { }
    }

    private static void ResetAllMachinesToDefault() {
        if (s_entitiesManager == null || s_machineSpeedBase == null || s_machineUpdateSpeed == null) return;
        try {
            Percent defaultRate = 100.Percent();
            foreach (Machine machine in s_entitiesManager.GetAllEntitiesOfType<Machine>()) {
                // Only machines off the default are written, so unboosted ones skip the
                // updateSpeedFactor call.
                Percent current = (Percent)s_machineSpeedBase.GetValue(machine);
                if (current != defaultRate) {
                    s_machineSpeedBase.SetValue(machine, defaultRate);
                    s_machineUpdateSpeed.Invoke(machine, null);
                }
            }
        } catch (Exception) { }
    }

    /// <summary>
    /// Main load entry point. Parses the file and applies every boost whose entity is already
    /// registered; the rest stays pending for RetryPending.
    /// </summary>
    public static void LoadAndApply() {
        // Cleared before the file check, so a save without a boosts file starts with no boosts and
        // nothing pending.
        s_boostDict.Clear();
        s_pendingApply.Clear();

        if (!File.Exists(BoostsFile)) return;

        // Set for the whole parse-and-apply pass so TryRefreshMaintenance stays out of loading;
        // the finally clears it even if reading the file throws.
        s_isInitialLoad = true;
        try {
            string[] lines = File.ReadAllLines(BoostsFile);
            foreach (string line in lines) {
                // Each line is id=percent as written by Save. Lines of another shape, with
                // non-integer parts or with a rate of zero or less are skipped; a repeated id
                // keeps its last value.
                string[] parts = line.Split('=');
                if (parts.Length == 2
                    && int.TryParse(parts[0], out int id)
                    && int.TryParse(parts[1], out int rate)
                    && rate > 0) {
                    EntityId entityId = new EntityId(id);
                    s_boostDict[entityId] = rate.Percent();
                }
            }

            // Load as much as resolved; the rest is retried by RetryPending
            // as entities finish registering (keeps the game load fast).
            foreach (KeyValuePair<EntityId, Percent> kvp in s_boostDict) {
                // Entities not yet registered, or that threw while applying, go to the pending
                // list.
                if (!ApplyBoostToEntitySafe(kvp.Key, kvp.Value)) s_pendingApply.Add(kvp.Key);
            }
        } catch (Exception) { }
        finally {
            s_isInitialLoad = false;
        }
    }

    /// <summary>
    /// Re-runs the capacity update at 100% for ALL ore sorter plants (T1 and T2) in the game,
    /// letting the capacity prefix apply boosts and global multipliers, and reapplies the
    /// boosted sorting speed.
    /// </summary>
    public static void ApplyGlobalCapacityToAllOreSorters() {
        if (s_entitiesManager == null || s_oreSorterUpdateCapacity == null) return;
        try {
            int count = 0;
            foreach (OreSortingPlant sorter in s_entitiesManager.GetAllEntitiesOfType<OreSortingPlant>()) {
                if (sorter == null) continue;
                // Passing 100% lets the capacity prefix supply the stored boost and the global
                // multiplier.
                s_oreSorterUpdateCapacity.Invoke(sorter, new object[] { 100.Percent() });
                // Only sorters boosted above 100% get their sorting speed rewritten here.
                if (s_oreSorterSortedPerDuration != null
                    && s_boostDict.TryGetValue(sorter.Id, out Percent rate)
                    && rate.ToIntPercentRounded() > 100) {
                    int adjustedPct = GetOreSorterAdjustedPct(rate.ToIntPercentRounded());
                    var proto = sorter.Prototype as OreSortingPlantProto;
                    if (proto != null) {
                        s_oreSorterSortedPerDuration.SetValue(sorter, proto.QuantityPerDuration.ScaledBy(adjustedPct.Percent()));
                    }
                }
                count++;
            }
        } catch (Exception) { }
    }

    /// <summary>
    /// Retries application of entries that failed Entity.Get during load (entities still
    /// registering in the background). Cheap per-id lookups; no-op once queue is empty.
    /// </summary>
    public static void RetryPending() {
        if (s_pendingApply.Count == 0) return;
        List<EntityId> stillPending = new();
        foreach (EntityId id in s_pendingApply) {
            // Ids removed from the dictionary since loading are dropped instead of retried.
            if (s_boostDict.TryGetValue(id, out Percent rate) && !ApplyBoostToEntitySafe(id, rate)) {
                stillPending.Add(id);
            }
        }
        // Rebuilt afterwards because a list cannot change while it is being enumerated.
        s_pendingApply.Clear();
        s_pendingApply.AddRange(stillPending);
    }

    /// <summary>
    /// Applies a boost entry to its entity if it is already registered. Never fails the caller:
    /// entries that cannot be applied yet stay pending for later retries.
    /// </summary>
    private static bool ApplyBoostToEntitySafe(EntityId id, Percent rate) {
        if (s_entitiesManager == null) return false;
        try {
            // Types are tried in this order and the first match wins.
            if (s_entitiesManager.TryGetEntity<Machine>(id, out Machine? machine) && machine != null) {
                ApplyToMachine(machine, rate);
                return true;
            }
            if (s_entitiesManager.TryGetEntity<OreSortingPlant>(id, out OreSortingPlant? sorter) && sorter != null) {
                ApplyToOreSorter(sorter, rate);
                return true;
            }
            if (s_entitiesManager.TryGetEntity<OfficeBuilding>(id, out OfficeBuilding? office) && office != null) {
                ApplyToOffice(office, rate);
                return true;
            }
            if (s_entitiesManager.TryGetEntity<WasteSortingPlant>(id, out WasteSortingPlant? waste) && waste != null) {
                ApplyToWaste(waste, rate);
                return true;
            }
        } catch (Exception) { /* entity exists but rejected the rate: keep entry pending */ }
        return false;
    }

    public static bool TrySetBoostRate(IStaticEntity entity, Percent rate, out string error) {
        error = "";
        EntityId id = entity.Id;

        // 100% is stored as absence from the dictionary, so unboosted entities never appear in the
        // file.
        if (rate == 100.Percent()) {
            s_boostDict.Remove(id);
        }
        else {
            s_boostDict[id] = rate;
        }

        // The dictionary is updated before this call on purpose: the updateCapacity prefix and the
        // SimUpdate postfixes read the rate from it, so applying first would let the old rate win.
        // A rate of 100 is still applied here, which puts the entity back to its default speed.
        ApplyBoostToEntity(id, rate);
        Save();
        BoostInspectorPatch.RefreshAllForEntity(id);
        BoostHudManager.Instance?.RefreshWindowNow();
        return true;
    }

    public static int GetBoostPercent(EntityId id) {
        return s_boostDict.TryGetValue(id, out Percent rate) ? rate.ToIntPercentRounded() : 100;
    }

    public static void CleanupStale() {
        if (s_entitiesManager == null) return;

        // Collected first because the dictionary cannot be modified while enumerated.
        List<EntityId> toRemove = new();
        foreach (KeyValuePair<EntityId, Percent> kvp in s_boostDict) {
            // An id is stale only when it matches none of the four boostable types.
            if (!s_entitiesManager.TryGetEntity<Machine>(kvp.Key, out Machine? _)
                && !s_entitiesManager.TryGetEntity<OreSortingPlant>(kvp.Key, out OreSortingPlant? _)
                && !s_entitiesManager.TryGetEntity<OfficeBuilding>(kvp.Key, out OfficeBuilding? _)
                && !s_entitiesManager.TryGetEntity<WasteSortingPlant>(kvp.Key, out WasteSortingPlant? _)) {
                toRemove.Add(kvp.Key);
            }
        }

        // The file is rewritten only when something was removed.
        if (toRemove.Count > 0) {
            foreach (EntityId id in toRemove) s_boostDict.Remove(id);
            Save();
        }
    }

    public static void RemoveEntity(EntityId id) {
        // Saves only if a boost was stored; the fractional progress for offices and waste sorters
        // is dropped either way.
        if (s_boostDict.Remove(id)) Save();
        s_officeAccumulators.Remove(id.Value);
        s_wasteAccumulators.Remove(id.Value);
    }

    private static void ApplyBoostToEntity(EntityId id, Percent rate) {
        if (s_entitiesManager == null) return;

        try {
            if (s_entitiesManager.TryGetEntity<Machine>(id, out Machine? machine) && machine != null) {
                ApplyToMachine(machine, rate);
            }
            else if (s_entitiesManager.TryGetEntity<OreSortingPlant>(id, out OreSortingPlant? sorter) && sorter != null) {
                ApplyToOreSorter(sorter, rate);
            }
            else if (s_entitiesManager.TryGetEntity<OfficeBuilding>(id, out OfficeBuilding? office) && office != null) {
                ApplyToOffice(office, rate);
            }
            else if (s_entitiesManager.TryGetEntity<WasteSortingPlant>(id, out WasteSortingPlant? waste) && waste != null) {
                ApplyToWaste(waste, rate);
            }
        } catch (Exception) { }
    }

    private static void ApplyToMachine(Machine machine, Percent rate) {
        if (s_machineSpeedBase == null || s_machineUpdateSpeed == null) return;

        // updateSpeedFactor derives the effective speed from the base factor, so it must run after
        // the base is written.
        s_machineSpeedBase.SetValue(machine, rate);
        s_machineUpdateSpeed.Invoke(machine, null);

        TryUpdateConsumers(machine);
    }

    /// <summary>
    /// Overrides SimUpdate calls that reset the machine speed factor before the boost could take effect.
    /// </summary>
    public static void MachineSimUpdatePostfix(Machine __instance) {
        if (s_machineSpeedBase == null || s_machineUpdateSpeed == null) return;
        if (!s_boostDict.TryGetValue(__instance.Id, out Percent rate)) return;
        // Only boosts above 100% are re-asserted after SimUpdate; lower stored rates are left to
        // the game.
        if (rate.ToIntPercentRounded() <= 100) return;

        Percent current = (Percent)s_machineSpeedBase.GetValue(__instance);
        // Writes and recomputes only when the base factor no longer matches the boost.
        if (current != rate) {
            s_machineSpeedBase.SetValue(__instance, rate);
            s_machineUpdateSpeed.Invoke(__instance, null);
        }
    }

    /// <summary>
    /// Given a machine-equivalent boost percentage (101-200), returns the adjusted
    /// sorter-specific percentage (101-200). For example, with OreSorterMaxBoostPercent=200
    /// and OreSorterSortingSpeedBonus=80: rawPct 200 -> 180 percent output, rawPct 150 -> 140.
    /// </summary>
    public static int GetOreSorterAdjustedPct(int rawPct) {
        if (rawPct <= 100) return 100;
        int machineRange = BoostPPMod.OreSorterMaxBoostPercent - 100;
        // A maximum at or below 100 turns sorter speed scaling off and avoids dividing by zero.
        if (machineRange <= 0) return 100;
        // Integer division truncates: with a range of 100 and a bonus of 80, rawPct 101 gives 80 /
        // 100 = 0, so 100; rawPct 110 gives 8, so 108.
        int bonus = (rawPct - 100) * BoostPPMod.OreSorterSortingSpeedBonus / machineRange;
        return 100 + bonus;
    }

    /// <summary>
    /// Overrides the game's updateCapacity to prevent resetting the sorter to 100%
    /// when the current buffer usage is below the boost rate, and to apply the
    /// global capacity multiplier from StoragePP (only if configured above 100%).
    /// </summary>
    public static void OreSorterUpdateCapacityPrefix(OreSortingPlant __instance, ref Percent newMultiplier) {
        // With a per-type override the boost is ignored as well: the multiplier is forced to 100%
        // and the rest is skipped.
        if (StoragePPBridge.HasOreSorterCapacityOverride(__instance.Prototype?.Id.Value ?? "")) {
            // Per-type OreSorterCapacity rule takes precedence over global multiplier.
            newMultiplier = 100.Percent();
            return;
        }
        int rateFromDict = -1;
        int rateFromNewMultiplier = newMultiplier.ToIntPercentRounded();

        if (s_boostDict.TryGetValue(__instance.Id, out Percent dictRate)) {
            rateFromDict = dictRate.ToIntPercentRounded();
        }

        // A stored boost above 100 overrides whatever multiplier the caller passed; otherwise the
        // caller's value is kept, so the 100% sent for an unboosted sorter stays 100% before the
        // global multiplier.
        int highestRate = rateFromDict > 100 ? rateFromDict : rateFromNewMultiplier;

        // Only the exact id OreSortingPlantT1 gets the T1 multiplier; every other id, or a missing
        // prototype, uses T2.
        int globalMult = (__instance.Prototype?.Id.Value == "OreSortingPlantT1")
            ? BoostPPMod.OreSorterCapacityMultiplierT1
            : BoostPPMod.OreSorterCapacityMultiplierT2;
        // Values under 100 are lifted to 100, so the global multiplier can only raise capacity.
        if (globalMult < 100) globalMult = 100;

        if (globalMult > 100) {
            // Integer math on percents: a 150% boost with a 150% multiplier gives 150 * 150 / 100
            // = 225%.
            highestRate = highestRate * globalMult / 100;
        }

        if (highestRate != newMultiplier.ToIntPercentRounded()) {
            newMultiplier = highestRate.Percent();
        }
    }

    private static void ApplyToOreSorter(OreSortingPlant sorter, Percent rate) {
        if (s_oreSorterUpdateCapacity == null) return;

        s_oreSorterUpdateCapacity.Invoke(sorter, new object[] { rate });

        if (s_oreSorterSortedPerDuration != null) {
            int adjustedPct = GetOreSorterAdjustedPct(rate.ToIntPercentRounded());
            var proto = sorter.Prototype as OreSortingPlantProto;
            if (proto != null) {
                // Sorting speed is always derived from the prototype's base quantity, never from
                // the current value, so repeated applies do not compound; a rate at or below 100
                // gives 100% and restores the base quantity.
                s_oreSorterSortedPerDuration.SetValue(sorter, proto.QuantityPerDuration.ScaledBy(adjustedPct.Percent()));
            }
        }

        TryUpdateConsumers(sorter);
    }

    private static void ApplyToOffice(OfficeBuilding office, Percent rate) {
        TryUpdateConsumers(office);
    }

    /// <summary>
    /// Boosts office recipe progression with a fractional accumulator:
    /// each SimUpdate the recipe timer decreases by rate instead of 1.0,
    /// but never reaches zero until the recipe completes.
    /// Also scales the focus points of the last tick by the boost.
    /// </summary>
    public static void OfficeSimUpdatePostfix(OfficeBuilding __instance) {
        try {
            int officeId = __instance.Id.Value;
            int ratePct = GetBoostPercent(__instance.Id);

            if (ratePct <= 100) return;

            if (s_officeRecipeStepsLeft == null || s_tickTimerDecrementOnly == null) return;

            float rate = ratePct / 100.0f;
            float accumulator = s_officeAccumulators.TryGetValue(officeId, out float a) ? a : 0;
            // Only the part above 100% accumulates, and each whole unit is one extra DecrementOnly
            // on the recipe timer. At 150% one extra step happens every second tick; at 250% the
            // first tick adds one step and keeps 0.5, the next reaches 2.0 and adds two.
            accumulator += rate - 1.0f;

            // A loop rather than a single check, so rates above 200% get more than one extra step
            // per tick.
            while (accumulator >= 1.0f) {
                accumulator -= 1.0f;
                object? timer = s_officeRecipeStepsLeft.GetValue(__instance);
                if (timer != null) s_tickTimerDecrementOnly.Invoke(timer, null);
            }

            s_officeAccumulators[officeId] = accumulator;

            // Scale political influence gain (and all consumers of FocusPointsLastTick)
            // independently of the recipe speed.
            if (s_officeFocusPointsLastTick != null && BoostPPMod.OfficeFocusScaling > 0) {
                // Example: a 200% boost with OfficeFocusScaling 50 gives 1 + 1.0 * 0.5 = 1.5.
                float focusMult = 1.0f + (ratePct - 100) / 100.0f * (BoostPPMod.OfficeFocusScaling / 100.0f);
                if (focusMult > 1.0f) {
                    int rawFocus = (int)(s_officeFocusPointsLastTick.GetValue(__instance) ?? 0);
                    // Only positive focus is scaled.
                    if (rawFocus > 0) {
                        // Math.Round rounds halves to even: 3 focus points at 1.5 give 4.5, stored
                        // as 4.
                        int adjusted = (int)Math.Round(rawFocus * focusMult);
                        // Only ever raises the value; a result no larger than the raw focus is not
                        // written.
                        if (adjusted > rawFocus) {
                            s_officeFocusPointsLastTick.SetValue(__instance, adjusted);
                        }
                    }
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Scales political influence generation from office buildings according to any boost
    /// applied to the office.
    /// </summary>
    public static void OfficeFocusMaxAvailablePostfix(OfficeBuilding __instance, ref int __result) {
        if (BoostPPMod.OfficeFocusScaling <= 0) return;

        int ratePct = GetBoostPercent(__instance.Id);
        if (ratePct <= 100) return;

        // Same formula as the per-tick focus scaling; for example a maximum of 10 at 1.5 becomes
        // 15.
        float multiplier = 1.0f + (ratePct - 100) / 100.0f * (BoostPPMod.OfficeFocusScaling / 100.0f);
        if (multiplier > 1.0f) {
            __result = (int)Math.Round(__result * multiplier);
        }
    }

    private static void ApplyToWaste(WasteSortingPlant waste, Percent rate) {
        TryUpdateConsumers(waste);
    }

    /// <summary>
    /// Boosts waste sorter recycling with a fractional accumulator:
    /// each SimUpdate the recycling timer decreases by rate instead of 1.0,
    /// but never reaches zero until the process completes.
    /// </summary>
    public static void WasteSimUpdatePostfix(WasteSortingPlant __instance) {
        try {
            int wasteId = __instance.Id.Value;
            int ratePct = GetBoostPercent(__instance.Id);
            if (ratePct <= 100) return;

            if (s_wasteRecyclingTimer == null || s_wasteTimerDecrementOnly == null) return;

            float rate = ratePct / 100.0f;
            float accumulator = s_wasteAccumulators.TryGetValue(wasteId, out float a) ? a : 0;
            // Same accumulator scheme as the office postfix: the part above 100% builds up, and
            // each whole unit becomes one extra DecrementOnly on the recycling timer.
            accumulator += rate - 1.0f;

            while (accumulator >= 1.0f) {
                accumulator -= 1.0f;
                object? timer = s_wasteRecyclingTimer.GetValue(__instance);
                if (timer != null) s_wasteTimerDecrementOnly.Invoke(timer, null);
            }

            s_wasteAccumulators[wasteId] = accumulator;
        }
        catch (Exception) { }
    }

    private static void TryUpdateConsumers(object entity) {
        // Power and computing demand first, then maintenance, then workers; each step swallows its
        // own failure, so one missing member does not block the others.
        TryCallConsumerMethod(entity, "m_electricityConsumer", "OnPowerRequiredChanged");
        TryCallConsumerMethod(entity, "m_computingConsumer", "OnComputingRequiredChanged");
        TryRefreshMaintenance(entity);
        TryReassignWorkers(entity);
    }

    /// <summary>
    /// Re-evaluates which workers/specialists a boosted entity wants, right away instead of at
    /// the next daily tick. Sorters, offices and waste plants require specialists to run at full
    /// speed, so a boost would otherwise be paid for with missing-specialist output penalties
    /// until WorkersPrioritizer's next rebalance.
    /// </summary>
    private static void TryReassignWorkers(object entity) {
        if (s_workersManager == null || s_returnWorkersMethod == null) return;
        try {
            s_returnWorkersMethod.Invoke(s_workersManager, new object[] { entity });
        } catch (Exception) { }
    }

    /// <summary>
    /// Boosting changes the costs of the boosted entity but only notifies its electricity and
    /// computing consumers. Mafi's EntityMaintenanceProvider only recomputes derived state in
    /// OnCostModifierChanged, so without this the maintenance points may sit above the provider's
    /// maximum (points lost at a higher boost rate are clamped against the old, boosted maximum).
    /// An inconsistent provider makes UI bars (StaticEntityPanel/MachinePanel "SetProgress")
    /// and the conveyor ticker abort with ArgumentOutOfRangeException and stop updating.
    /// Recomputing on each boost change keeps the provider consistent at whatever max boost was used.
    /// </summary>
    private static void TryRefreshMaintenance(object entity) {
        // Skipped while LoadAndApply is applying saved boosts; points left above the maximum by
        // loading are what SanitizeMaintenanceOnLoad corrects.
        if (s_isInitialLoad) return;
        try {
            // Finds the property whether it is declared on this type or inherited.
            PropertyInfo? maintProp = entity.GetType().GetProperty("Maintenance", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            // Reflection does not return private properties declared on a base class unless each
            // type is searched with DeclaredOnly, so the loop walks up the hierarchy when the
            // first lookup finds nothing.
            if (maintProp == null) {
                for (Type? bt = entity.GetType(); bt != null && maintProp == null; bt = bt.BaseType) {
                    maintProp = bt.GetProperty("Maintenance", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                }
            }
            object? provider = maintProp?.GetValue(entity);
            if (provider == null) return;

            // IMaintenanceProvider implementers that never registered costs reference a
            // static empty MaintenanceCosts list and must not be modified.
            if (!HasPositiveMaintenance(provider)) return;

            MethodInfo? method = provider.GetType().GetMethod("OnCostModifierChanged",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            method?.Invoke(provider, null);
        } catch (Exception) { }
    }

    /// <summary>
    /// True when the provider actually has registered maintenance costs. Providers that reference
    /// a shared static empty list (pass-through providers) must not have OnCostModifierChanged
    /// invoked on them, which would modify the global static list.
    /// </summary>
    private static bool HasPositiveMaintenance(object provider) {
        try {
            PropertyInfo? costsProp = provider.GetType().GetProperty("Costs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            object? costs = costsProp?.GetValue(provider);
            // Anything that cannot be read counts as positive; only an explicit IsPositive of
            // false blocks the call.
            if (costs == null) return true;
            PropertyInfo? locMaxPerMonthProp = costs.GetType().GetProperty("MaxMaintenancePerMonth", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            object? locMaxPerMonth = locMaxPerMonthProp?.GetValue(costs);
            if (locMaxPerMonth == null) return true;
            PropertyInfo? positiveProp = locMaxPerMonth.GetType().GetProperty("IsPositive", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            object? numRes = positiveProp?.GetValue(locMaxPerMonth);
            if (numRes is bool b && !b) return false;
            return true;
        } catch (Exception) {
            return true; // members moved in another version: keep the call behavior
        }
    }

    private static void TryCallConsumerMethod(object entity, string fieldName, string methodName) {
        try {
            Type? type = entity.GetType();
            FieldInfo? field = null;
            // GetField never returns private fields of a base type, so each level of the hierarchy
            // is searched in turn.
            while (type != null && field == null) {
                field = type.GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                type = type.BaseType;
            }
            if (field == null) return;

            object? consumer = field.GetValue(entity);
            if (consumer == null) return;

            // The field holds an optional wrapper; an empty one yields null and nothing is
            // notified.
            PropertyInfo? valueProp = consumer.GetType().GetProperty("ValueOrNull", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (valueProp == null) return;

            object? consumerImpl = valueProp.GetValue(consumer);
            if (consumerImpl == null) return;

            MethodInfo? method = consumerImpl.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            method?.Invoke(consumerImpl, null);
        } catch (Exception) { }
    }

    private static void Save() {
        try {
            // The per-save folder may not exist yet on the first save.
            Directory.CreateDirectory(ConfigDir);
            List<string> lines = new();
            foreach (KeyValuePair<EntityId, Percent> kvp in s_boostDict) {
                // Rates are written as whole percents to match the int parse in LoadAndApply;
                // fractions are rounded.
                lines.Add($"{kvp.Key.Value}={kvp.Value.ToIntPercentRounded()}");
            }
            File.WriteAllLines(BoostsFile, lines);
        }
        catch (Exception) { }
    }

    private static string SanitizeFolderName(string name) {
        foreach (char c in Path.GetInvalidFileNameChars()) {
            // Every character invalid in a file name becomes '_', then surrounding whitespace is
            // trimmed; a name of only spaces ends up empty.
            name = name.Replace(c, '_');
        }
        return name.Trim();
    }
}
