/*
 * Declares four outcome values, numbered 0 to 3 in declaration order.
 */
namespace Warband
{
    internal enum ApplyResult
    {
        Ignored,
        Unchanged,
        Merged,
        SelfRemoved,
    }
}
