#nullable enable
using System.Text.RegularExpressions;

namespace Octopus.Core.Packages;

public partial class PackageIdentityValidator
{
    /// <summary>
    /// Validates that a package id follows nuget rules
    /// <br/>
    /// Nuget package ids are defined in the official nuget documentation:
    /// https://learn.microsoft.com/en-us/nuget/create-packages/creating-a-package-dotnet-cli#naming-conventions-for-package-ids
    /// </summary>
    /// <param name="packageId">The package id to validate</param>
    /// <returns>True if valid, false if invalid</returns>
    public static bool IsValidNugetPackageId(string packageId)
    {
        // A null packageId throws ArgumentNullException.
        return nugetPackageIdRegex().IsMatch(packageId);
    }

    /// <summary>
    /// Validates that an id only contains valid characters for e.g. build information
    /// <br/>
    /// Not PackageIdentityValidator.IsValidNugetPackageId, because we don't want to have to limit custom built-in steps
    /// to nuget id constraints.
    /// </summary>
    /// <param name="packageId">The package id to validate</param>
    /// <returns>True if valid, false if invalid</returns>
    public static bool IsValidBuildInfoPackageId(string packageId)
    {
        return idRegex().IsMatch(packageId);
    }

    /// <summary>
    /// Word runs joined by single separators. "a.b-c" passes, while "a..b", ".a" and "a." fail. \w
    /// also matches non-ASCII letters and digits.
    /// </summary>
    [GeneratedRegex(@"^\w+([_.-]\w+)*$", RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase)]
    public static partial Regex nugetPackageIdRegex();
    
    /// <summary>
    /// Unlike the NuGet pattern, separators may repeat and include '/' and ':', so "org/repo::tool"
    /// passes. The id must still start and end with a word character.
    /// </summary>
    [GeneratedRegex(@"^\w+([/_.:-]+\w+)*$", RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase)]
    public static partial Regex idRegex();
}
