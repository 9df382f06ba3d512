/*
 * Keeps all boost groups in memory and persists them to a tab-separated text file in a folder per
 * save game. Init only resets state; SetSaveName must follow before anything is written, because
 * every save is a no-op while the file path is null. Each mutating method updates the static list
 * and then rewrites the whole file. AddMember moves an entity out of every other group, while
 * CleanupStaleMembers and MigrateUngrouped reconcile stored ids against the live game.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BoostPP
{
    /// <summary>
    /// Members holds raw entity id values; as a set it ignores duplicate adds.
    /// </summary>
    public sealed class BoostGroup
    {
        public int Id;
        public string Name;
        public int ColorIndex;
        public bool Locked;
        public readonly HashSet<int> Members = new HashSet<int>();

        public BoostGroup(int id, string name, int colorIndex)
        {
            Id = id;
            Name = name;
            ColorIndex = colorIndex;
        }
    }

    public static class BoostGroupStore
    {
        private static readonly string BaseConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Captain of Industry", "Mods", "boost-plus-plus", "Saved Settings");
        /// <summary>
        /// Replaced by the per-save folder in SetSaveName; until then it is the base folder.
        /// </summary>
        private static string s_configDir = BaseConfigDir;
        private static string s_filePath;
        private static readonly List<BoostGroup> s_groups = new List<BoostGroup>();
        /// <summary>
        /// LoadFromFile sets this to the largest loaded id plus 1, and CreateGroup and
        /// MigrateUngrouped each take the next value.
        /// </summary>
        private static int s_nextId = 1;
        /// <summary>
        /// -1 means no group is selected.
        /// </summary>
        private static int s_selectedId = -1;
        /// <summary>
        /// Both sort modes are only stored and saved here; their defaults are 0 and 1.
        /// </summary>
        private static int s_memberSortMode = 0;
        private static int s_settingsSortMode = 1;

        public static System.Collections.Generic.IReadOnlyList<BoostGroup> Groups { get { return s_groups; } }

        /// <summary>
        /// Setting either sort mode rewrites the file at once.
        /// </summary>
        public static int MemberSortMode
        {
            get { return s_memberSortMode; }
            set { s_memberSortMode = value; SaveToFile(); }
        }

        public static int SettingsSortMode
        {
            get { return s_settingsSortMode; }
            set { s_settingsSortMode = value; SaveToFile(); }
        }

        public static void Init()
        {
            // Reset state; file path is set later by SetSaveName
            s_filePath = null;
            s_groups.Clear();
            s_nextId = 1;
            s_selectedId = -1;
            s_memberSortMode = 0;
            s_settingsSortMode = 1;
        }

        /// <summary>
        /// Switches to the folder for the given save and reloads its groups. An empty sanitized
        /// name makes Path.Combine return the base folder itself, so the old file there is read in
        /// place, which is why migration runs only for a non-empty name. A null name throws inside
        /// SanitizeFolderName, and the catch leaves the previous state untouched.
        /// </summary>
        public static void SetSaveName(string gameName)
        {
            try
            {
                string safe = SanitizeFolderName(gameName);
                string dir = Path.Combine(BaseConfigDir, safe);

                // Auto-migrate: move legacy file into the new save folder
                if (safe.Length > 0)
                {
                    string legacy = Path.Combine(BaseConfigDir, "boost_groups.txt");
                    string target = Path.Combine(dir, "boost_groups.txt");
                    // The file is moved only when the save folder has no file yet, so existing
                    // per-save groups are never overwritten.
                    if (File.Exists(legacy) && !File.Exists(target))
                    {
                        // A failed move leaves the legacy file in place; this save is still switched to below.
                        try
                        {
                            Directory.CreateDirectory(dir);
                            File.Move(legacy, target);
                        }
                        catch (Exception) { }
                    }
                }

                s_configDir = dir;
                s_filePath = Path.Combine(s_configDir, "boost_groups.txt");
                // State is reset before loading because LoadFromFile appends groups and overwrites
                // only the header values present in the file.
                s_groups.Clear();
                s_nextId = 1;
                s_selectedId = -1;
                s_memberSortMode = 0;
                s_settingsSortMode = 1;
                LoadFromFile();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Linear search by id; returns null when nothing is selected or the selected id no longer
        /// exists.
        /// </summary>
        public static BoostGroup Selected
        {
            get
            {
                for (int i = 0; i < s_groups.Count; i++)
                    if (s_groups[i].Id == s_selectedId) return s_groups[i];
                return null;
            }
        }

        public static void SetSelected(int id)
        {
            s_selectedId = id;
            SaveToFile();
        }

        public static BoostGroup GetGroup(int id)
        {
            for (int i = 0; i < s_groups.Count; i++)
                if (s_groups[i].Id == id) return s_groups[i];
            return null;
        }

        /// <summary>
        /// Returns the selected group only if it is unlocked; a locked or absent selection yields
        /// null.
        /// </summary>
        public static BoostGroup GetReceivingGroup()
        {
            BoostGroup s = Selected;
            if (s == null) return null;
            if (s.Locked) return null;
            return s;
        }

        /// <summary>
        /// The name counts from the current number of groups, so after deletions a name can repeat:
        /// with Group 1 deleted and Group 2 left, the new one is again Group 2. The color index
        /// equals that count unwrapped, and BoostHighlighter.GroupColor wraps it. The new group
        /// becomes the selection.
        /// </summary>
        public static BoostGroup CreateGroup()
        {
            BoostGroup g = new BoostGroup(s_nextId++, "Group " + (s_groups.Count + 1), s_groups.Count);
            s_groups.Add(g);
            s_selectedId = g.Id;
            SaveToFile();
            return g;
        }

        public static void DeleteGroup(int id)
        {
            s_groups.RemoveAll(g => g.Id == id);
            // Deleting the selected group selects the first remaining one, or -1 when none is
            // left.
            if (s_selectedId == id)
                s_selectedId = s_groups.Count > 0 ? s_groups[0].Id : -1;
            SaveToFile();
        }

        public static void RenameGroup(int id, string name)
        {
            BoostGroup g = GetGroup(id);
            if (g == null) return;
            // Tabs and line breaks are swapped for spaces because the file is tab-separated and read
            // line by line. A blank name is ignored, but the file is still saved.
            if (!string.IsNullOrWhiteSpace(name)) g.Name = name.Replace("\t", " ").Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ").Trim();
            SaveToFile();
        }

        public static void SetLocked(int id, bool locked)
        {
            BoostGroup g = GetGroup(id);
            if (g == null) return;
            g.Locked = locked;
            SaveToFile();
        }

        public static void SetColor(int id, int colorIndex)
        {
            BoostGroup g = GetGroup(id);
            if (g == null) return;
            g.ColorIndex = colorIndex;
            SaveToFile();
        }

        public static void CycleColor(int id)
        {
            BoostGroup g = GetGroup(id);
            if (g == null) return;
            // Only indexes 0 to 5 are cycled; a higher index set through SetColor, such as 7,
            // becomes 2 on the next cycle.
            g.ColorIndex = (g.ColorIndex + 1) % 6;
            SaveToFile();
        }

        /// <summary>Add member. Moves it out of any other group. Returns true if added.</summary>
        public static bool AddMember(int groupId, int entityId)
        {
            BoostGroup target = GetGroup(groupId);
            if (target == null) return false;
            bool movedAny = false;
            foreach (BoostGroup g in s_groups)
            {
                if (g.Id == groupId) continue;
                // The target is skipped so that the Add below can report whether the entity was
                // new to it.
                if (g.Members.Remove(entityId)) movedAny = true;
            }
            bool added = target.Members.Add(entityId);
            // The file is rewritten when the entity moved from another group, even if it was
            // already in the target, in which case the method still returns false.
            if (added || movedAny) SaveToFile();
            return added;
        }

        public static void RemoveMember(int groupId, int entityId)
        {
            BoostGroup g = GetGroup(groupId);
            if (g == null) return;
            // Saves only when the entity actually was a member.
            if (g.Members.Remove(entityId)) SaveToFile();
        }

        /// <summary>
        /// Writes three header lines, SEL, SORT and SSORT, then one line per group: id, locked flag
        /// 1 or 0, color index, comma-separated members and name, all tab-separated. Returns false
        /// without a file path or on any I/O error.
        /// </summary>
        private static bool SaveToFile()
        {
            if (s_filePath == null) return false;
            try
            {
                Directory.CreateDirectory(s_configDir);
                var lines = new System.Collections.Generic.List<string>();
                lines.Add("SEL\t" + s_selectedId);
                lines.Add("SORT\t" + s_memberSortMode);
                lines.Add("SSORT\t" + s_settingsSortMode);
                foreach (BoostGroup g in s_groups)
                {
                    lines.Add(g.Id + "\t" + (g.Locked ? "1" : "0") + "\t" + g.ColorIndex + "\t" +
                              string.Join(",", g.Members) + "\t" + g.Name);
                }
                File.WriteAllLines(s_filePath, lines);
                return true;
            }
            catch (Exception) { return false; }
        }

        private static void LoadFromFile()
        {
            if (s_filePath == null || !File.Exists(s_filePath)) return;
            try
            {
                int maxId = 0;
                foreach (string line in File.ReadAllLines(s_filePath))
                {
                    // A header value that fails to parse sets its field to 0, since int.TryParse
                    // writes 0 on failure.
                    if (line.StartsWith("SEL\t"))
                    {
                        int.TryParse(line.Substring(4), out s_selectedId);
                        continue;
                    }
                    if (line.StartsWith("SSORT\t"))
                    {
                        int.TryParse(line.Substring(6), out s_settingsSortMode);
                        continue;
                    }
                    if (line.StartsWith("SORT\t"))
                    {
                        int.TryParse(line.Substring(5), out s_memberSortMode);
                        continue;
                    }
                    // Splitting into at most five parts lets the name keep everything after the
                    // fourth tab; a line with fewer parts or a non-numeric id is skipped.
                    string[] parts = line.Split(new[] { '\t' }, 5);
                    int pid;
                    if (parts.Length >= 5 && int.TryParse(parts[0], out pid))
                    {
                        BoostGroup g = new BoostGroup(pid, parts[4], 0);
                        g.Locked = parts[1] == "1";
                        int ci;
                        if (int.TryParse(parts[2], out ci)) g.ColorIndex = ci;
                        // An empty member field splits into one empty token that fails to parse,
                        // giving a group with no members; other bad tokens are dropped one by one.
                        foreach (string tok in parts[3].Split(','))
                        {
                            int mid;
                            if (int.TryParse(tok, out mid)) g.Members.Add(mid);
                        }
                        s_groups.Add(g);
                        if (pid > maxId) maxId = pid;
                    }
                }
                // maxId starts at 0, so a file with no group lines gives s_nextId 1.
                s_nextId = maxId + 1;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Removes every member id for which the callback returns false and rewrites the file once
        /// if anything changed. Ids are collected first because a HashSet cannot be changed while
        /// it is enumerated.
        /// </summary>
        public static void CleanupStaleMembers(Func<int, bool> entityExists)
        {
            if (entityExists == null) return;
            try
            {
                bool changed = false;
                foreach (BoostGroup g in s_groups)
                {
                    var toRemove = new System.Collections.Generic.List<int>();
                    foreach (int id in g.Members)
                    {
                        if (!entityExists(id))
                            toRemove.Add(id);
                    }
                    foreach (int id in toRemove)
                    {
                        g.Members.Remove(id);
                        changed = true;
                    }
                }
                if (changed) SaveToFile();
            }
            catch (Exception) { }
        }

        /// <summary>Create an "Old Migrated Boosted Items" group from already-boosted entities.</summary>
        public static void MigrateUngrouped(System.Collections.Generic.IEnumerable<int> allBoostedIds)
        {
            if (s_filePath == null) return;
            // The marker lives in the per-save folder, so migration runs at most once per save.
            string markerPath = Path.Combine(s_configDir, "migration_v1_done.txt");
            if (File.Exists(markerPath)) return; // Already ran migration once

            try
            {
                // Ids in any group are excluded, so only boosted entities no group holds are
                // gathered; the set also drops duplicates in the input.
                var grouped = new System.Collections.Generic.HashSet<int>();
                foreach (BoostGroup g in s_groups)
                    foreach (int id in g.Members) grouped.Add(id);

                var ungrouped = new System.Collections.Generic.HashSet<int>();
                foreach (int id in allBoostedIds)
                    if (!grouped.Contains(id)) ungrouped.Add(id);

                if (ungrouped.Count > 0)
                {
                    // Its color index is the group count wrapped into 0 to 5.
                    BoostGroup g = new BoostGroup(s_nextId++, "Old Migrated Boosted Items", s_groups.Count % 6);
                    foreach (int id in ungrouped) g.Members.Add(id);
                    s_groups.Add(g);
                    // Without a saved group the marker is not written, so the next load tries again.
                    if (!SaveToFile()) return;
                }

                // Mark migration done so it never inserts into groups again on next load
                Directory.CreateDirectory(s_configDir);
                // The marker is also written when nothing was ungrouped, so an empty migration
                // still counts as done.
                File.WriteAllText(markerPath, "1");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Each character invalid in file names becomes '_' and surrounding whitespace is trimmed,
        /// e.g. 'A/B ' becomes 'A_B'.
        /// </summary>
        private static string SanitizeFolderName(string name)
        {
            var chars = Path.GetInvalidFileNameChars();
            foreach (char c in chars) name = name.Replace(c, '_');
            return name.Trim();
        }
    }
}
