using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Ports;
using Mafi.Core.Products;

namespace BoostPP
{
    /// <summary>
    /// Lets boosted belts hold more goods by shrinking the spacing read from
    /// ProductSpacingWaypoints inside transport methods, and raises MaxProducts to match.
    /// </summary>
    public static class BeltInventoryPatch
    {
        static FieldInfo s_pswField;
        static MethodInfo s_effectiveSpacing;
        /// <summary>
        /// MaxProductsPostfix only sees the trajectory, so this maps it back to its belt; weak keys
        /// mean the table never keeps a trajectory or belt alive.
        /// </summary>
        static readonly ConditionalWeakTable<TransportTrajectory, Transport> s_trajToBelt =
            new ConditionalWeakTable<TransportTrajectory, Transport>();

        const int InventoryRampStartSliderPct = 50;
        const int InventoryRampFullSliderPct = 90;

        public static void Apply(Harmony harmony)
        {
            var instFlags = BindingFlags.Instance | BindingFlags.NonPublic;
            var iimplFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

            s_pswField = BoostReflection.GetFieldOrWarn(typeof(TransportProto), "ProductSpacingWaypoints", BindingFlags.Instance | BindingFlags.Public, "Boost++ belt inventory boost");
            s_effectiveSpacing = typeof(BeltInventoryPatch).GetMethod("EffectiveSpacing", BindingFlags.Public | BindingFlags.Static);
            // Without the field or the helper the transpiler has nothing to rewrite, so no method
            // is patched.
            if (s_pswField == null || s_effectiveSpacing == null) return;

            var tryMoveProducts = BoostReflection.GetMethodOrWarn(typeof(Transport), "tryMoveProducts", instFlags, "Boost++ belt inventory boost");
            var receiveImpl = FindInterfaceImpl(typeof(Transport), typeof(IEntityWithPorts), "ReceiveAsMuchAsFromPort", iimplFlags);
            var earlyExitImpl = FindInterfaceImpl(typeof(Transport), typeof(IEntityWithPortsEarlyExit), "CouldReceiveFromPortEarlyExit", iimplFlags);
            var transpilerMethod = new HarmonyMethod(typeof(BeltInventoryPatch), nameof(PswTranspiler));

            // Each target is patched on its own; one missing or failing method does not stop the
            // others.
            TryPatch(harmony, tryMoveProducts, transpilerMethod);
            TryPatch(harmony, receiveImpl, transpilerMethod);
            TryPatch(harmony, earlyExitImpl, transpilerMethod);

            var maxProducts = BoostReflection.GetMethodOrWarn(typeof(TransportTrajectory), "get_MaxProducts", BindingFlags.Instance | BindingFlags.Public, "Boost++ belt inventory boost");
            if (maxProducts != null)
            {
                try
                {
                    harmony.Patch(maxProducts,
                        postfix: new HarmonyMethod(typeof(BeltInventoryPatch), nameof(MaxProductsPostfix)));
                }
                catch (Exception) { }
            }
        }

        public static void RegisterTrajectory(Transport belt)
        {
            if (belt == null) return;
            try
            {
                var t = belt.Trajectory;
                if (t == null) return;
                // Add throws on an existing key, so the old entry is removed first and
                // re-registering replaces the belt.
                s_trajToBelt.Remove(t);
                s_trajToBelt.Add(t, belt);
            }
            catch (Exception) { }
        }

        public static bool IsBelt(Transport t)
        {
            var pt = t.Prototype.PortsShape.AllowedProductType;
            return pt != FluidProductProto.ProductType && pt != MoltenProductProto.ProductType;
        }

        public static int EffectiveSpacing(int vanillaPsw, Transport belt)
        {
            // A spacing of 0 or 1 cannot shrink further.
            if (vanillaPsw <= 1) return vanillaPsw;
            if (TransportSpeedPatch.Multipliers.Count == 0) return vanillaPsw;
            float m = TransportSpeedPatch.GetMultiplier(belt.Id);
            if (m <= 1f) return vanillaPsw;
            if (!IsBelt(belt)) return vanillaPsw;
            // The multiplier is rounded to the nearest percent, e.g. 1.496 gives 150.
            return ComputeEffSpacing(vanillaPsw, (int)(m * 100 + 0.5f));
        }

        private static int ComputeEffSpacing(int vanillaPsw, int speedPct)
        {
            if (vanillaPsw <= 1 || speedPct <= 100) return vanillaPsw;
            int mult = BoostPPMod.BeltInventoryBonus;
            if (mult <= 0) return vanillaPsw;

            // Rounded division by (100 + bonus)%: spacing 10 with bonus 50 gives (1000 + 75) / 150
            // = 7.
            int effSpacing = (vanillaPsw * 100 + (100 + mult) / 2) / (100 + mult);
            if (effSpacing < 1) effSpacing = 1;
            int maxReduce = vanillaPsw - effSpacing;
            if (maxReduce <= 0) return vanillaPsw;

            int maxSlider = BoostPPMod.MaxBoostPercent - 100;
            if (maxSlider <= 0) return vanillaPsw;
            int sliderValue = speedPct - 100;
            if (sliderValue > maxSlider) sliderValue = maxSlider;

            // With MaxBoostPercent 300, maxSlider is 200, the ramp runs from 100 to 180, so
            // spacing only shrinks above 200% speed and is fully reduced from 280%.
            int rampStart = maxSlider * InventoryRampStartSliderPct / 100;
            int rampEnd = maxSlider * InventoryRampFullSliderPct / 100;
            if (sliderValue <= rampStart) return vanillaPsw;

            int span = rampEnd - rampStart;
            int currentReduction;
            if (sliderValue >= rampEnd || span <= 0)
            {
                currentReduction = maxReduce;
            }
            else
            {
                int pos = sliderValue - rampStart;
                // The first step past rampStart already removes one waypoint, then it grows
                // linearly to maxReduce at rampEnd. Example: maxReduce 3, span 80, pos 40 gives 1
                // + 40 * 2 / 80 = 2.
                currentReduction = 1 + (pos * (maxReduce - 1)) / span;
            }
            if (currentReduction < 1) currentReduction = 1;
            if (currentReduction > maxReduce) currentReduction = maxReduce;
            return vanillaPsw - currentReduction;
        }

        public static int GetActualBonusPct(int speedPct, int vanillaPsw)
        {
            // Returns actual inventory increase percentage given the current settings and belt speed
            int eff = ComputeEffSpacing(vanillaPsw, speedPct);
            if (eff >= vanillaPsw || eff < 1) return 0;
            // Spacing 10 reduced to 8 reports 10 * 100 / 8 - 100 = 25%.
            return (int)System.Math.Round(vanillaPsw * 100.0 / eff - 100.0);
        }

        public static float GetPowerMult(Transport belt)
        {
            // Computes the power consumption multiplier for a belt based on how much its
            // effective spacing reduction boosts its inventory. Returns 1.0 when no
            // inventory bonus applies; rises linearly up to 3.0 when the actual bonus
            // reaches the configured inventory bonus.
            int mult = BoostPPMod.BeltInventoryBonus;
            if (mult <= 0) return 1f;
            float m = TransportSpeedPatch.GetMultiplier(belt.Id);
            if (m <= 1f) return 1f;
            if (!IsBelt(belt)) return 1f;
            int bonusPct = GetActualBonusPct((int)(m * 100 + 0.5f), belt.Prototype.ProductSpacingWaypoints);
            if (bonusPct <= 0) return 1f;
            if (bonusPct > mult) bonusPct = mult;
            // Example: bonus 25 of a configured 50 gives 1 + 2 * 25 / 50 = 2.0.
            return 1f + 2f * bonusPct / mult;
        }

        private static void MaxProductsPostfix(TransportTrajectory __instance, ref int __result)
        {
            try
            {
                // Trajectories never registered through RegisterTrajectory keep the game's count.
                if (!s_trajToBelt.TryGetValue(__instance, out var belt) || belt == null) return;
                int vaniPsw = __instance.TransportProto.ProductSpacingWaypoints;
                int effSpacing = EffectiveSpacing(vaniPsw, belt);
                if (effSpacing < 1 || effSpacing >= vaniPsw) return;
                int wpCount = __instance.Waypoints.Length;
                if (wpCount <= 0) return;
                // Ceiling division so a partial gap still holds a product: 100 waypoints at
                // spacing 7 give 15.
                __result = (wpCount + effSpacing - 1) / effSpacing;
            }
            catch (Exception) { }
        }

        private static void TryPatch(Harmony harmony, MethodInfo target, HarmonyMethod transpiler)
        {
            if (target == null) return;
            try
            {
                harmony.Patch(target, transpiler: transpiler);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The interface map finds explicit implementations, whose names differ from the plain
        /// method name; plain GetMethod by name is the fallback.
        /// </summary>
        private static MethodInfo FindInterfaceImpl(Type type, Type iface, string methodName, BindingFlags flags)
        {
            try
            {
                if (iface != null && iface.IsAssignableFrom(type))
                {
                    var map = type.GetInterfaceMap(iface);
                    for (int i = 0; i < map.InterfaceMethods.Length; i++)
                    {
                        if (map.InterfaceMethods[i].Name == methodName)
                            return map.TargetMethods[i];
                    }
                }
            }
            catch (Exception) { }
            try { return type.GetMethod(methodName, flags); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// After every load of ProductSpacingWaypoints, pushes argument 0 and calls
        /// EffectiveSpacing(value, belt), so the stack holds the boosted spacing instead. This
        /// relies on argument 0 being the Transport, as in the three instance methods patched in
        /// Apply.
        /// </summary>
        private static IEnumerable<CodeInstruction> PswTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var fld = s_pswField;
            var helper = s_effectiveSpacing;
            if (fld == null || helper == null)
            {
                foreach (var ci in instructions) yield return ci;
                yield break;
            }

            foreach (var ci in instructions)
            {
                yield return ci;
                if (ci.opcode == OpCodes.Ldfld && ci.operand as FieldInfo == fld)
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, helper);
                }
            }
        }
    }
}
