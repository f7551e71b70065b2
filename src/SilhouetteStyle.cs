/*
 * Declares three public styles, valued 0 to 2 in declaration order.
 */
namespace Warband
{
    public enum SilhouetteStyle
    {
        Fill,
        Outline,
        AlwaysOnTop
    }
}
