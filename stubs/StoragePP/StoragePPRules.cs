// Stands in for the optional StoragePP mod (not its code): only its per-type ore-sorter
// capacity rules, which Boost++ asks about by reflection (src/StoragePPBridge.cs).
using System.Collections.Generic;

namespace StoragePP;

public static class StoragePPRules
{
    /// <summary>Prototype ids of ore sorters that have their own capacity rule (set by the host).</summary>
    public static readonly HashSet<string> OreSorterCapacityRules = new HashSet<string>();

    public static bool HasOreSorterCapacityRule(string protoId) =>
        protoId != null && OreSorterCapacityRules.Contains(protoId);
}
