// Stand-in for the Octopus.CoreUtilities library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.CoreUtilities.Extensions;

public static class StringExtensionMethods
{
    public static bool EqualsIgnoreCase(this string? value, string? other)
        => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);
}
