/*
 * Declares three AutoEq strength levels, valued 0, 1 and 2 in declaration order.
 */
namespace ZalreDor.Audio.Engine
{
    public enum AutoEqStrength
    {
        Gentle,
        Normal,
        Strong
    }
}
