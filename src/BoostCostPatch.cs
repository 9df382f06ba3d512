using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.Offices;
using Mafi.Core.Buildings.Waste;
using Mafi.Core.Factory.ElectricPower;
using Mafi.Core.Factory.ComputingPower;
using Mafi.Core.Population;
using Mafi.Core.Maintenance;
using Mafi.Core.Blueprints;


namespace BoostPP
{
    /// <summary>
    /// Raises power, workers, maintenance and computing of boosted buildings and transports, and
    /// carries a machine's boost through blueprints.
    /// </summary>
    public static class BoostCostPatch
    {
        private const string CONFIG_KEY = "BPP_BoostPct";

        private static FieldInfo s_transportIgnorePower;
        private static MethodInfo s_transportProtoGetPower;

        public static void Apply(Harmony harmony)
        {
            if (harmony == null) return;

            var nonpublicInst = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

            var machineType = typeof(Machine);
            var oreSortType = typeof(OreSortingPlant);
            var officeType = typeof(OfficeBuilding);
            var wasteSortType = typeof(WasteSortingPlant);

            // Patch via interface types to gain access to explicit interface implementations and existing property implementations
            foreach (var type in new[] { machineType, oreSortType, officeType, wasteSortType })
            {
                // Patches the concrete method each type maps to the interface getter, so explicit
                // implementations are covered too.
                TryPatchInterface(harmony, type, typeof(IElectricityConsumingEntity), "get_PowerRequired", nameof(GenericPowerPostfix));
                TryPatchInterface(harmony, type, typeof(IEntityWithWorkers), "get_WorkersNeeded", nameof(GenericWorkersPostfix));
                TryPatchInterface(harmony, type, typeof(IMaintainedEntity), "get_MaintenanceCosts", nameof(GenericMaintenancePostfix));
                TryPatchInterface(harmony, type, typeof(IComputingConsumingEntity), "get_ComputingRequired", nameof(GenericComputingPostfix));
            }

            // Transport: separate scaling path
            var transportType = typeof(Transport);
            var ppProp = BoostReflection.GetPropertyOrWarn(transportType, "PowerRequired", nonpublicInst, "Boost++ transport power scaling");
            if (ppProp?.GetMethod != null)
            {
                try
                {
                    harmony.Patch(ppProp.GetMethod,
                        postfix: new HarmonyMethod(typeof(BoostCostPatch), nameof(TransportPowerPostfix)));
                }
                catch (Exception) { }
            }

            // Zero-power transports store power zero, so we need to recalculate and re-apply instead of just scaling (store Reflection fields for TransportPowerPostfix)
            s_transportIgnorePower = BoostReflection.GetFieldOrWarn(typeof(Transport), "m_ignorePower", BindingFlags.Instance | BindingFlags.NonPublic, "Boost++ transport power scaling");
            // Used only by TransportPowerPostfix; if either lookup fails the zero-power
            // recomputation is skipped.
            s_transportProtoGetPower = BoostReflection.GetMethodOrWarn(typeof(TransportProto), "GetElectricityConsumption", nonpublicInst, "Boost++ transport power scaling");

            try
            {
                var refreshMaint = typeof(EntityMaintenanceProvider).GetMethod("RefreshMaintenanceCost", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (refreshMaint != null)
                    harmony.Patch(refreshMaint, prefix: new HarmonyMethod(typeof(BoostCostPatch), nameof(RefreshMaintenanceCostPrefix)));
            }
            catch (Exception) { }

            var maintProp = BoostReflection.GetPropertyOrWarn(typeof(Transport), "MaintenanceCosts", nonpublicInst, "Boost++ transport maintenance scaling");
            if (maintProp?.GetMethod != null)
            {
                try
                {
                    harmony.Patch(maintProp.GetMethod,
                        postfix: new HarmonyMethod(typeof(BoostCostPatch), nameof(TransportMaintenancePostfix)));
                }
                catch (Exception) { }
            }

            // Copied blueprints include the boost percentage of the copied machine when it differs from 100%
            var addToConfigMethod = BoostReflection.GetMethodOrWarn(typeof(Machine), "AddToConfig", nonpublicInst, "Boost++ machine blueprint copy");
            if (addToConfigMethod != null)
            {
                try
                {
                    harmony.Patch(addToConfigMethod,
                        postfix: new HarmonyMethod(typeof(BoostCostPatch), nameof(AddToConfigPostfix)));
                }
                catch (Exception) { }
            }

            var applyConfigMethod = BoostReflection.GetMethodOrWarn(typeof(Machine), "ApplyConfig", nonpublicInst, "Boost++ machine blueprint copy");
            if (applyConfigMethod != null)
            {
                try
                {
                    harmony.Patch(applyConfigMethod,
                        postfix: new HarmonyMethod(typeof(BoostCostPatch), nameof(ApplyConfigPostfix)));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Patches an explicitly-implemented interface property getter by finding the
        /// concrete method via GetInterfaceMap and patching it directly with Harmony.
        /// </summary>
        private static void TryPatchInterface(Harmony harmony, Type entityType, Type iface, string methodName, string postfixName)
        {
            try
            {
                if (!iface.IsAssignableFrom(entityType)) return;
                var method = FindExplicitInterfaceMethod(entityType, iface, methodName);
                if (method == null) return;
                harmony.Patch(method,
                    postfix: new HarmonyMethod(typeof(BoostCostPatch), postfixName));
            }
            catch (Exception) { }
        }

        private static MethodInfo FindExplicitInterfaceMethod(Type type, Type iface, string methodName)
        {
            var map = type.GetInterfaceMap(iface);
            for (int i = 0; i < map.InterfaceMethods.Length; i++)
            {
                if (map.InterfaceMethods[i].Name == methodName)
                    return map.TargetMethods[i];
            }
            return null;
        }

        /// <summary>
        /// Example: boost 200% with scaling 50 gives 1 + 1.0 * 0.5 = 1.5.
        /// </summary>
        private static float GetCostMultiplier(int boostPct, int scalingConfig)
        {
            if (boostPct <= 100 || scalingConfig <= 0) return 1f;
            return 1f + ((boostPct - 100) / 100f) * (scalingConfig / 100f);
        }

        private static int GetPct(object instance)
        {
            // Anything that is not an entity counts as unboosted.
            if (!(instance is IEntity entity)) return 100;
            return BoostManager.GetBoostPercent(entity.Id);
        }

        public static void GenericPowerPostfix(object __instance, ref Electricity __result)
        {
            int pct = GetPct(__instance);
            if (pct <= 100) return;
            // GetScalingForEntity returns workers, power and maintenance scaling in that order.
            BoostPPMod.GetScalingForEntity(__instance, out _, out int scaling, out _);
            float mult = GetCostMultiplier(pct, scaling);
            __result = new Electricity((int)(__result.Value * mult));
        }

        public static void GenericWorkersPostfix(object __instance, ref int __result)
        {
            int pct = GetPct(__instance);
            if (pct <= 100) return;
            BoostPPMod.GetScalingForEntity(__instance, out int scaling, out _, out _);
            float mult = GetCostMultiplier(pct, scaling);
            // Rounds up and never goes below one worker: 3 workers at 1.5 becomes 5.
            __result = Math.Max(1, (int)Math.Ceiling(__result * mult));
        }

        public static void RefreshMaintenanceCostPrefix(EntityMaintenanceProvider __instance)
        {
            try
            {
                MaintenanceStatus status = __instance.Status;
                // Leaves the status alone unless current points exceed the max.
                if (status.MaintenancePointsCurrent <= status.MaintenancePointsMax)
                    return;

                // Cap current points to the max so the game's own clamp logic
                // never sees current > max.
                __instance.SetMaintenanceStatus(
                    new MaintenanceStatus(
                        status.IsBroken,
                        status.MaintenancePointsMax,
                        status.MaintenancePointsMax,
                        status.CurrentBreakdownChance,
                        status.BrokenDurationDays));
            }
            catch
            {
                // Never allow a prefix exception to skip the original method.
            }
        }

        public static void GenericMaintenancePostfix(object __instance, ref MaintenanceCosts __result)
        {
            int pct = GetPct(__instance);
            if (pct <= 100) return;

            BoostPPMod.GetScalingForEntity(__instance, out _, out _, out int scaling);
            float mult = GetCostMultiplier(pct, scaling);
            // Only a whole factor is applied, never below 1; 1.4 rounds to 1, so small boosts
            // leave maintenance unchanged.
            int integerMult = Math.Max(1, (int)Math.Round(mult));

            // Only the monthly maintenance is scaled; the other values keep their defaults.
            __result = new MaintenanceCosts(
                __result.Product,
                __result.MaintenancePerMonth * integerMult,
                __result.MaxMaintenancePerMonth,
                __result.ExtraBufferDuration,
                __result.InitialMaintenanceBoost);
        }

        public static void GenericComputingPostfix(object __instance, ref Computing __result)
        {
            int pct = GetPct(__instance);
            if (pct <= 100) return;
            // Offices use their own computing scaling.
            int scaling = __instance is OfficeBuilding ? BoostPPMod.OfficeComputingScaling : BoostPPMod.ComputingScaling;
            float mult = GetCostMultiplier(pct, scaling);
            __result = new Computing((int)(__result.Value * mult));
        }

        public static void TransportPowerPostfix(Transport __instance, ref Electricity __result)
        {
            // Belts without a base electricity cost stay free at any speed.
            if (__instance.Prototype.BaseElectricityCost.Value == 0) return;

            float m = TransportSpeedPatch.GetMultiplier(__instance.Id);
            if (m <= 1f) return;

            // When the getter returns zero, compute the power from the proto curve
            // and forcibly re-apply it.
            if (__result.IsZero && s_transportProtoGetPower != null)
            {
                try
                {
                    // Recomputes from the prototype for the trajectory length, then clears
                    // m_ignorePower and refreshes consumption so the belt draws power again.
                    var computed = (Electricity)s_transportProtoGetPower.Invoke(__instance.Prototype, new object[] { __instance.Trajectory.TrajectoryLength });
                    __result = computed;

                    if (s_transportIgnorePower != null)
                    {
                        s_transportIgnorePower.SetValue(__instance, false);
                        typeof(Transport).GetMethod("updatePowerConsumption", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(__instance, null);
                    }
                }
                catch { }
            }

            // Speed scaling and the inventory factor compound: 1.5 times 3.0 gives 4.5.
            float mult = GetCostMultiplier((int)(m * 100), BoostPPMod.TransportEnergyScaling);
            mult *= BeltInventoryPatch.GetPowerMult(__instance);
            __result = new Electricity((int)(__result.Value * mult));
        }

        public static void TransportMaintenancePostfix(Transport __instance, ref MaintenanceCosts __result)
        {
            float m = TransportSpeedPatch.GetMultiplier(__instance.Id);
            if (m <= 1f) return;
            float mult = GetCostMultiplier((int)(m * 100), BoostPPMod.MaintenanceScaling);
            int integerMult = Math.Max(1, (int)Math.Round(mult));
            __result = new MaintenanceCosts(
                __result.Product,
                __result.MaintenancePerMonth * integerMult,
                __result.MaxMaintenancePerMonth,
                __result.ExtraBufferDuration,
                __result.InitialMaintenanceBoost);
        }

        // --- Blueprint Copy / Paste Machine Boost ---

        public static void AddToConfigPostfix(Machine __instance, EntityConfigData data)
        {
            int boost = BoostManager.GetBoostPercent(__instance.Id);
            // Only non-default boosts are written, so blueprints of unboosted machines gain no
            // key.
            if (boost != 100) data.SetInt(CONFIG_KEY, boost);
        }

        public static void ApplyConfigPostfix(Machine __instance, EntityConfigData data)
        {
            // Applied only for values above 100 up to the current MaxBoostPercent; a missing or
            // out-of-range value leaves the placed machine's boost as it is.
            if (data.GetInt(CONFIG_KEY) is int boostPct && boostPct > 100 && boostPct <= BoostPPMod.MaxBoostPercent)
                BoostManager.TrySetBoostRate(__instance, boostPct.Percent(), out _);
        }
    }
}
