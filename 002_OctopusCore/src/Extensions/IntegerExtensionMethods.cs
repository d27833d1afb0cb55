namespace Octopus.Core.Extensions;

public static class IntegerExtensionMethods
{
    /// <summary>
    /// Checks whether adding the specified value to the integer instance would cause our
    /// maximum value to wrap around.
    /// </summary>
    public static bool AddingValueWillCauseOverflow(this int integer, int value)
    {
        // Only guards the upper bound: adding a negative value that wraps below int.MinValue is
        // not detected. Example: integer 2147483640, value 8 gives 7 < 8, so true.
        return int.MaxValue - integer < value;
    }
}
