using System;
using System.Reflection;
using HarmonyLib;
using Mafi;

namespace BoostPP;

// Suppresses the game's "Clearing esc handlers out of order" error log; all other
// errors pass through unchanged.
internal static class EscapeHandlerGuard
{
    public static void Apply(Harmony harmony)
    {
        try
        {
            // Only the Log.Error(string) overload is patched. Other overloads are untouched.
            MethodInfo? errorMethod = typeof(Log).GetMethod("Error",
                BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            if (errorMethod != null)
                harmony.Patch(errorMethod,
                    prefix: new HarmonyMethod(typeof(EscapeHandlerGuard), nameof(ErrorPrefix)));
        }
        catch (Exception) {}
    }

    private static bool ErrorPrefix(string? message)
    {
        // Returning false skips the original. Null messages pass through, and the match is ordinal
        // and case-sensitive anywhere in the text.
        return message == null
            || message.IndexOf("Clearing esc handlers out of order", StringComparison.Ordinal) < 0;
    }
}
