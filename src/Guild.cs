/*
 * Holds this machine's guild in Current, loading it from and saving it through GuildFile to
 * guild.txt in a Warband folder under the BepInEx config path. Saving deletes the file when no
 * member is active, and Exists and Leaving judge the local member by MyId.
 */
using System.IO;
using System;

namespace Warband
{
    // The guild set up on this machine, kept in guild.txt.
    internal static class Guild
    {
        internal static GuildData Current;

        static string FilePath
        {
            get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "Warband"), "guild.txt"); }
        }

        /// <summary>
        /// True with at least two entries and, when MyId is set, the local entry present and not
        /// removed. An empty MyId skips the self check.
        /// </summary>
        internal static bool Exists
        {
            get
            {
                if (Current == null || Current.Entries.Count < 2) return false;
                if (MyId.Length == 0) return true;
                GuildEntry me = Current.Find(MyId);
                return me != null && !me.Removed;
            }
        }

        internal static bool Leaving
        {
            get { return Current != null && MyId.Length > 0 && Current.Leaving(MyId); }
        }

        internal static void Load()
        {
            // A null result with a .bak beside the file means the file existed but didn't parse,
            // since GuildFile copies it aside in that case.
            Current = GuildFile.Load(FilePath);
            if (Current != null)
                Plugin.Log.LogInfo("Guild loaded: " + Current.Name + " (" + Current.ActiveCount + " members)");
            else if (File.Exists(FilePath + ".bak"))
                Plugin.Log.LogWarning("guild.txt could not be read; a copy was kept as guild.txt.bak");
        }

        internal static void Save()
        {
            try
            {
                // With no active members the file is removed and the guild forgotten. With active
                // members but fewer than two entries nothing is written, so the file keeps its
                // last saved state.
                if (Current == null || Current.ActiveCount == 0)
                {
                    Current = null;
                    GuildFile.Delete(FilePath);
                }
                else if (Current.Entries.Count >= 2)
                {
                    GuildFile.Save(FilePath, Current);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not save the guild: " + e.Message);
            }
        }

        // Forget this machine's guild entirely.
        internal static void Clear()
        {
            Current = null;
            GuildFile.Delete(FilePath);
        }

        // The id of the member on this machine.
        internal static string MyId = "";
    }
}
