/*
 * Converts a generic version into a SemanticVersion by copying its four numeric parts and
 * rewriting release and metadata to contain only allowed characters.
 */
using System.Text.RegularExpressions;
using Octopus.Versioning;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Versioning;

internal static class IVersionToSemanticVersionConverter
{
    static readonly string InvalidChars = "[^a-zA-Z0-9-.]";

    public static SemanticVersion ToSanitizedSemanticVersion(IVersion version)
    {
        return new SemanticVersion(
            new System.Version(version.Major, version.Minor, version.Patch, version.Revision), new[] { ToValidSemver(version.Release) },
            ToValidSemver(version.Metadata), version.OriginalString, false);
    }

    static string ToValidSemver(string? input)
    {
        // Null becomes empty, and characters outside the class become '-'. For example, 'beta_1'
        // becomes 'beta-1', and a leading '.' as in '.rc' then becomes '-rc'.
        var replaceInvalidChars = Regex.Replace(input ?? string.Empty, InvalidChars, "-");

        // Make sure identifiers don't start with a '.'
        return Regex.Replace(replaceInvalidChars, "^\\.", "-");
    }
}
