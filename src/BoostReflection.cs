using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;

namespace BoostPP;

/// <summary>
/// Reflection lookups of game internals. A miss logs one warning naming the feature that is
/// switched off and returns null; callers read null as "skip this feature". GetMethodOrWarn given a
/// null type gives null with no warning (the lookup that produced it already warned or was optional).
/// </summary>
public static class BoostReflection
{
    // Each distinct miss is reported once per process.
    private static readonly HashSet<string> s_warned = new HashSet<string>();

    public static FieldInfo? GetFieldOrWarn(Type type, string name, BindingFlags flags, string feature) =>
        type.GetField(name, flags) ?? Miss<FieldInfo>(type.FullName + "." + name + " (field)", feature);

    public static MethodInfo? GetMethodOrWarn(Type? type, string name, BindingFlags flags, string feature)
    {
        if (type == null) return null;
        // The first overload with the name is taken, so overloads never throw AmbiguousMatchException.
        return Array.Find(type.GetMethods(flags), m => m.Name == name)
            ?? Miss<MethodInfo>(type.FullName + "." + name + " (method)", feature);
    }

    public static PropertyInfo? GetPropertyOrWarn(Type type, string name, BindingFlags flags, string feature) =>
        Array.Find(type.GetProperties(flags), p => p.Name == name)
            ?? Miss<PropertyInfo>(type.FullName + "." + name + " (property)", feature);

    public static Type? GetTypeOrWarn(string assemblyQualifiedName, string feature) =>
        Type.GetType(assemblyQualifiedName, throwOnError: false) ?? Miss<Type>(assemblyQualifiedName + " (type)", feature);

    private static T? Miss<T>(string what, string feature) where T : class
    {
        if (s_warned.Add(what + "|" + feature))
            Log.Warning($"{feature} is switched off: {what} was not found in this game version.");
        return null;
    }
}
