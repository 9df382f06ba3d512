using System;
using System.Collections.Generic;
using System.IO;

namespace BoostPP
{
    /// <summary>
    /// Per-building notes keyed by entity id, kept in memory and written as one "id:text" line per
    /// note under a folder named after the save.
    /// </summary>
    public static class BoostCommentStore
    {
        private static readonly string BaseConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Captain of Industry", "Mods", "boost-plus-plus", "Saved Settings");
        private static string s_configDir = BaseConfigDir;
        private static string s_filePath;
        private static readonly Dictionary<int, string> s_comments = new Dictionary<int, string>();

        public static void Init()
        {
            // Until SetSaveName sets a path, SaveToFile does nothing and notes live only in
            // memory.
            s_filePath = null;
            s_comments.Clear();
        }

        public static void SetSaveName(string gameName)
        {
            try
            {
                var safeName = SanitizeFolderName(gameName);
                var newDir = Path.Combine(BaseConfigDir, safeName);
                // A name that is empty after sanitizing leaves newDir equal to the base folder, so
                // that save uses the file at the base folder itself.
                if (safeName.Length > 0)
                {
                    var oldGlobal = Path.Combine(BaseConfigDir, "boost_comments.txt");
                    var newFilePath = Path.Combine(newDir, "boost_comments.txt");
                    // The shared file from the base folder is moved into the first save folder
                    // that has no file yet; saves loaded afterwards do not get it.
                    if (File.Exists(oldGlobal) && !File.Exists(newFilePath))
                    {
                        // A failed move leaves the shared file in place; this save is still switched to below.
                        try
                        {
                            Directory.CreateDirectory(newDir);
                            File.Move(oldGlobal, newFilePath);
                        }
                        catch (Exception) { }
                    }
                }
                s_configDir = newDir;
                s_filePath = Path.Combine(s_configDir, "boost_comments.txt");
                s_comments.Clear();
                LoadFromFile();
            }
            catch (Exception) { }
        }

        public static string GetComment(int entityId)
        {
            return s_comments.TryGetValue(entityId, out var c) ? c : "";
        }

        public static void SetComment(int entityId, string comment)
        {
            if (string.IsNullOrWhiteSpace(comment))
                s_comments.Remove(entityId);
            else
                s_comments[entityId] = comment;
            // The whole file is rewritten on every change.
            SaveToFile();
        }

        private static void SaveToFile()
        {
            if (s_filePath == null) return;
            try
            {
                Directory.CreateDirectory(s_configDir);
                var lines = new List<string>();
                foreach (var kv in s_comments)
                    lines.Add($"{kv.Key}:{kv.Value.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ")}");
                File.WriteAllLines(s_filePath, lines);
            }
            catch (Exception) { }
        }

        private static void LoadFromFile()
        {
            if (s_filePath == null || !File.Exists(s_filePath)) return;
            try
            {
                s_comments.Clear();
                var lines = File.ReadAllLines(s_filePath);
                foreach (var line in lines)
                {
                    // Splits at the first colon only, so notes may contain colons; lines without a
                    // numeric id are skipped and a later line with the same id wins.
                    var idx = line.IndexOf(':');
                    if (idx > 0 && int.TryParse(line.Substring(0, idx), out var eid))
                        s_comments[eid] = line.Substring(idx + 1);
                }
            }
            catch (Exception) { }
        }

        private static string SanitizeFolderName(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }
    }
}
