using System;
using System.Collections.Generic;
using System.IO;
using Mafi;
using Mafi.Localization;

namespace BoostPP;

/// <summary>
/// The texts in the code are English; this gives their translation for the game's language.
/// File: translations/&lt;language&gt;.txt in the mod folder (language = LocalizationManager.CurrentLanguage,
/// e.g. translations/de.txt), UTF-8, one text per line: English text, a TAB, the translation.
/// "\n" in either part stands for a line break. Empty lines, lines starting with '#' and lines
/// without a TAB are skipped. A text with no line (or no file, or English) is shown as it is.
/// IsWideLanguage: true whenever a translation file for a language other than English was loaded;
/// the settings tab then uses its wider label column, as translated labels usually run longer.
/// </summary>
public static class ModTranslation
{
    private static readonly Dictionary<string, string> s_texts = new Dictionary<string, string>();

    public static bool IsWideLanguage { get; private set; }

    public static void Initialize(string modDir)
    {
        s_texts.Clear();
        IsWideLanguage = false;
        string language = LocalizationManager.CurrentLanguage;
        if (language == "en") return;
        string path = Path.Combine(modDir, "translations", language + ".txt");
        if (!File.Exists(path)) return;
        try {
            foreach (string line in File.ReadAllLines(path)) {
                int tab = line.IndexOf('\t');
                if (tab <= 0 || line.StartsWith("#")) continue;
                s_texts[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
            }
            IsWideLanguage = true;
            Log.Info($"Boost++: loaded {s_texts.Count} translations from {path}");
        } catch (Exception e) {
            Log.Warning($"Boost++: could not read {path}: {e.Message}");
        }
    }

    public static string Get(string text) =>
        text != null && s_texts.TryGetValue(text, out string? translated) ? translated : text!;

    public static string GetFmt(string format, params object[] args)
    {
        // A translated format with broken placeholders falls back to the English one.
        try { return string.Format(Get(format), args); }
        catch (FormatException) { return string.Format(format, args); }
    }

    private static string Unescape(string s) => s.Replace("\\n", "\n");
}
