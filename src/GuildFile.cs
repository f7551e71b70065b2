using System;
using System.IO;

namespace Warband
{
    internal static class GuildFile
    {
        // The lines are written whole to a temporary file, which is then copied over the save and removed.
        internal static void Save(string path, GuildData g)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            File.WriteAllLines(tmp, g.ToLines());
            File.Copy(tmp, path, true);
            File.Delete(tmp);
        }

        // null when there's no file, it can't be read, or it doesn't parse.
        internal static GuildData Load(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                GuildData g = GuildData.FromLines(File.ReadAllLines(path));
                // A damaged save is copied aside, since the data may be worth keeping.
                if (g == null)
                {
                    File.Copy(path, path + ".bak", true);
                }
                return g;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static void Delete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
