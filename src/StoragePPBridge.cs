using System;
using System.Reflection;

namespace BoostPP;

/// <summary>
/// Asks the optional StoragePP mod, found at run time by reflection (no compile-time reference),
/// whether it holds a per-type ore-sorter capacity rule for a prototype id.
/// </summary>
public static class StoragePPBridge
{
    // Cached once found; while StoragePP is not loaded every call searches again (it may load later).
    private static MethodInfo? s_hasRule;

    public static bool HasOreSorterCapacityOverride(string protoId)
    {
        try {
            if (s_hasRule == null) {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies()) {
                    if (asm.GetName().Name != "StoragePP") continue;
                    s_hasRule = asm.GetType("StoragePP.StoragePPRules")?.GetMethod("HasOreSorterCapacityRule",
                        BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                    break;
                }
                if (s_hasRule == null) return false;
            }
            return s_hasRule.Invoke(null, new object[] { protoId }) is true;
        } catch (Exception) {
            return false;
        }
    }
}
