/*
 * Converts a version to a NuGetVersion with the same numeric parts and original string. Release
 * labels and metadata are first forced into semver-legal characters.
 */
using System.Text.RegularExpressions;
using NuGet.Versioning;
using Octopus.Versioning;

namespace Octopus.Core.Extensions
{
    public static class VersionExtensionMethods
    {
        public static NuGetVersion ToNuGetVersion(this IVersion version)
        {
            return new NuGetVersion(new(version.Major, version.Minor, version.Patch, version.Revision),
                ToValidSemver(version.Release).Split("."),
                ToValidSemver(version.Metadata),
                originalVersion: version.OriginalString);
        }

        private static readonly string InvalidChars = "[^a-zA-Z0-9-.]";

        public static string ToValidSemver(string input)
        {
            // Characters outside the allowed class become "-", and a leading "." also becomes "-";
            // null becomes empty. For example, "beta_1" gives "beta-1" and ".rc" gives "-rc".
            return Regex.Replace(Regex.Replace(input ?? string.Empty, InvalidChars, "-"), @"^\.", "-");
        }
    }
}
