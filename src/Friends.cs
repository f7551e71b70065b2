/*
 * The friends list lives in memory in List. Load fills it from a tab-separated text file, and Save
 * rewrites the whole file after every change. Find looks for an entry by id first and then by
 * name, ignoring case. Add and Refresh use it to fill in ids and names learned later. Until Load
 * runs, the list is empty, and every lookup misses.
 */
using System;
using System.Collections.Generic;

namespace Warband
{
    /// <summary>
    /// Both fields default to empty strings, which the Length checks in Find, Add and Refresh
    /// depend on.
    /// </summary>
    internal class Friend
    {
        public string Id = "";
        public string Name = "";
    }

    // A list of individual players, kept in a text file in the config folder.
    //
    // One friend per line: the platform id, a tab, and the name. A line without a tab
    // is read as a name only. Empty lines and lines starting with # are skipped:
    //   Name
    //   steam_01234567890123456	Name
    internal static class Friends
    {
        /// <summary>
        /// Resolves to Warband/friends.txt inside BepInEx's config folder.
        /// </summary>
        private static string FilePath => System.IO.Path.Combine(
            System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Warband"), "friends.txt");

        internal static readonly List<Friend> List = new List<Friend>();

        internal static void Load()
        {
            // Cleared first, so a missing file leaves an empty list; an exception part way keeps
            // the lines read up to that point.
            List.Clear();
            try
            {
                if (!System.IO.File.Exists(FilePath)) return;
                foreach (var line in System.IO.File.ReadAllLines(FilePath))
                {
                    if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                    // Only the first two tab fields count: "steam_1<TAB>Asa<TAB>x" gives id
                    // steam_1 and name Asa.
                    var parts = line.Split('\t');
                    var f = new Friend();
                    if (parts.Length >= 2) { f.Id = parts[0].Trim(); f.Name = parts[1].Trim(); }
                    else f.Name = parts[0].Trim();
                    if (f.Name.Length > 0 || f.Id.Length > 0) List.Add(f);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not read the friends list: " + ex.Message);
            }
        }

        internal static void Save()
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                var lines = new List<string>();
                lines.Add("# Warband friends: one per line, platform id <TAB> name. The id can be empty.");
                // An entry without an id is written with a leading tab, which Load reads back as
                // an empty id plus the name.
                foreach (var f in List) lines.Add(f.Id + "\t" + f.Name);
                System.IO.File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not save the friends list: " + ex.Message);
            }
        }

        /// <summary>
        /// An id match wins over a name match, and an empty id never matches by id; id must not be
        /// null because its Length is read.
        /// </summary>
        internal static Friend Find(string id, string name)
        {
            foreach (var f in List) if (id.Length > 0 && f.Id == id) return f;
            foreach (var f in List) if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        /// <summary>
        /// Unlike Find, names are not considered.
        /// </summary>
        internal static bool IsFriendId(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            foreach (var f in List) if (f.Id == id) return true;
            return false;
        }

        internal static bool IsFriend(string id, string name)
        {
            return Find(id, name) != null;
        }

        internal static void Add(string id, string name)
        {
            // A player already found by id or name is not added twice and gets no message.
            var existing = Find(id, name);
            if (existing != null)
            {
                // Upgrade an entry added by name to the id that now goes with it.
                if (existing.Id.Length == 0 && id.Length > 0) { existing.Id = id; Save(); }
                return;
            }
            var f = new Friend();
            f.Id = id;
            f.Name = name;
            List.Add(f);
            Save();
            Plugin.Message(name + " added to your friends");
        }

        internal static void Remove(Friend f)
        {
            List.Remove(f);
            Save();
            Plugin.Message(f.Name + " removed from your friends");
        }

        /// <summary>
        /// For each online player matching a friend, a missing id is filled in and a changed name
        /// followed; the file is saved at most once.
        /// </summary>
        internal static void Refresh(List<Party.Online> online)
        {
            var changed = false;
            foreach (var o in online)
            {
                var f = Find(o.UserId, o.Name);
                if (f == null) continue;
                if (f.Id.Length == 0 && o.UserId.Length > 0) { f.Id = o.UserId; changed = true; }
                if (f.Name != o.Name && o.Name.Length > 0) { f.Name = o.Name; changed = true; }
            }
            if (changed) Save();
        }
    }
}
