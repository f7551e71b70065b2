namespace Warband
{
    // One member of the guild.
    internal class GuildEntry
    {
        public string    UserId = "";   // the platform id
        public string    Name   = "";
        public GuildRole Role;
        public bool      Removed;        // left or was removed
        public int       Ver;
        public int       Seq;

        // Who made the last change.
        public string    Editor = "";

        public GuildEntry Clone()
        {
            // Every field is a string, enum, bool or int, so the shallow copy shares nothing
            // mutable with the original.
            return (GuildEntry)MemberwiseClone();
        }
    }
}
