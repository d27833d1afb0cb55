/*
 * Turns a string into a PackageId, giving null for null, empty or whitespace-only input instead of
 * wrapping it.
 */
using System.Diagnostics.CodeAnalysis;

namespace Octopus.Core.Model.Projects
{
    public static class PackageIdExtensionMethods
    {
        [return: NotNullIfNotNull("value")]
        public static PackageId? ToPackageId(this string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            return new PackageId(value);
        }
    }
}
