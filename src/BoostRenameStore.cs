using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BoostPP;

/// <summary>
/// Persists per-entity custom names ("rename machine") to a plain-text file in the mod's
/// per-save config folder: one "id:name" line per renamed entity. Entity ids are unique
/// within a save, and name sets are small enough that a whole-file rewrite per change is fine.
/// </summary>
public static class BoostRenameStore
{
    private static string? s_filePath;

    /// <summary>
    /// With no path set, SetName changes memory only and nothing is written until SetSaveName runs.
    /// </summary>
    public static void Init()
    {
        s_filePath = null;
        s_names.Clear();
    }

    // ------------------------------------------------------------------
    //  Per-save isolation + migration, same scheme as the other stores.
    // ------------------------------------------------------------------
    private static readonly string BaseConfigDir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Captain of Industry", "Mods", "boost-plus-plus", "Saved Settings");
    private static string s_configDir = BaseConfigDir;

    public static void SetSaveName(string gameName)
    {
        try {
            // A name that sanitizes to nothing uses the base folder itself and skips migration.
            string folder = SanitizeFolderName(gameName);
            string saveDir = System.IO.Path.Combine(BaseConfigDir, folder);
            if (folder.Length > 0) {
                string oldFile = System.IO.Path.Combine(BaseConfigDir, MigratedCommentFileName);
                string newFile = System.IO.Path.Combine(saveDir, MigratedCommentFileName);
                // A file in the shared base folder moves into the first save folder that lacks
                // one. An existing per-save file is never replaced.
                if (File.Exists(oldFile) && !File.Exists(newFile)) {
                    // A failed move leaves the shared file in place; this save is still switched to below.
                    try {
                        Directory.CreateDirectory(saveDir);
                        File.Move(oldFile, newFile);
                    }
                    catch (Exception) {}
                }
            }
            s_configDir = saveDir;
            s_filePath = System.IO.Path.Combine(s_configDir, MigratedCommentFileName);
            s_names.Clear();
            LoadFromFile();
        }
        catch (Exception) {}
    }

    private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
    private const string MigratedCommentFileName = "boost_renames.txt";

    public static string GetDisplayName(int entityId, string defaultName)
    {
        if (s_names.TryGetValue(entityId, out var name))
            return name;
        return defaultName;
    }

    public static string GetRawRename(int entityId)
    {
        return s_names.TryGetValue(entityId, out var name) ? name : "";
    }

    /// <summary>Sets (or clears, when empty) a name, and writes the whole store to the file.</summary>
    public static void SetName(int entityId, string name)
    {
        // A whitespace-only name clears the entry, just as an empty one does.
        if (string.IsNullOrWhiteSpace(name))
            s_names.Remove(entityId);
        else
            s_names[entityId] = name;
        SaveToFile();
    }

    private static void SaveToFile()
    {
        if (s_filePath is null)
            return;
        try {
            Directory.CreateDirectory(s_configDir);
            var lines = new List<string>(s_names.Count);
            foreach (var kv in s_names)
                lines.Add(string.Format(
                    CultureInfo.InvariantCulture, "{0}:{1}", kv.Key, kv.Value.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ")));
            File.WriteAllLines(s_filePath, lines);
        }
        catch (Exception) {}
    }

    private static void LoadFromFile()
    {
        if (s_filePath is null || !File.Exists(s_filePath)) {
            return;
        }
        try {
            s_names.Clear();
            foreach (string line in File.ReadAllLines(s_filePath)) {
                // The split is at the first colon, so names may contain colons. If an id repeats,
                // the last line wins.
                int sep = line.IndexOf(':');
                if (sep <= 0 || !int.TryParse(line.Substring(0, sep),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)) {
                    continue; // tolerate blank / malformed lines
                }
                s_names[id] = line.Substring(sep + 1);
            }
        }
        catch (Exception) {}
    }

    /// <summary>
    /// For example, " Save/1 " becomes "Save_1". Which characters are invalid depends on the
    /// platform.
    /// </summary>
    private static string SanitizeFolderName(string name)
    {
        foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name.Trim();
    }
}
