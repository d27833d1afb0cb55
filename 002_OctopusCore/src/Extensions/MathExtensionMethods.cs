/*
 * Clamps an int or a long into an inclusive range, and throws when the range's minimum is greater
 * than its maximum.
 */
using System.Runtime;
using System.Runtime.CompilerServices;

namespace Octopus.Core.Extensions;

public static class MathExtensionMethods
{
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static int Clamp(this int value,
                            int minimum,
                            int maximum)
    {
        // The int overload widens its arguments and reuses the long overload. The result lies
        // between two int bounds, so narrowing it back loses nothing; for example, Clamp(15, 0,
        // 10) gives 10.
        return (int)Clamp((long)value, minimum, maximum);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static long Clamp(this long value,
                             long minimum,
                             long maximum)
    {
        // The range is checked before the value is compared, so an inverted range throws even when
        // the value already lies inside it.
        if (minimum > maximum)
        {
            throw new ArgumentOutOfRangeException(nameof(minimum), "The minimum value must be less than or equal to the maximum value.");
        }

        if (value < minimum)
            return minimum;

        if (value > maximum)
            return maximum;

        return value;
    }
}
