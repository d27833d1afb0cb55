/*
 * Parses text into an enum member of type T with case ignored, and returns every value of an enum
 * as a typed array, both by casting the results of the non-generic System.Enum methods.
 */
namespace Octopus.Core.Extensions;

public static class EnumExtensionMethods
{
    public static T ToEnum<T>(this string value)
    {
        return (T) Enum.Parse(typeof(T), value, true);
    }

    public static T[] GetValues<T>()
    {
#pragma warning disable OctopusDotNetCore3SpecificRulesDoNotUseNoneStaticEnum // Do not use Enum.GetValues in core3
        return (T[])Enum.GetValues(typeof(T));
#pragma warning restore OctopusDotNetCore3SpecificRulesDoNotUseNoneStaticEnum
    }
}
