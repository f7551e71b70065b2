namespace Warband
{
    // Roles within a guild, ordered so "outranks" is plain integer comparison.
    internal enum GuildRole
    {
        /// <summary>
        /// Keep declaration order lowest to highest rank, or comparisons break.
        /// </summary>
        Member,
        Officer,
        Leader,
    }
}
