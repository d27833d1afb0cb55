using System;
using System.Text.RegularExpressions;
using Octopus.Core.Packages;
using Octopus.Versioning;

namespace Octopus.Core.Features.Packages;

/// <summary>
///     This class is used to create the package ids that serve as the public identifier for packages(both external feed
///     and BuiltIn packages)
///     It's naming is historical and doesn't reflect that it's used for both types of packages.
/// </summary>
public static class PackageResourceHelper
{
    /// <summary>
    /// Anchored to the start, so only a leading "packages-" is removed and any later occurrence in
    /// the id is left alone.
    /// </summary>
    static readonly Regex PackageIdRegex = new("^packages-", RegexOptions.Compiled);

    /// <summary>
    ///     Creates an id for the package that's usable in Get package methods in octopus apis.
    ///     This function only supports built in and nuget feeds.
    /// </summary>
    public static string GetResourceId(FeedType feedType, string feedId, string packageId, IVersion packageVersion)
    {
        // Built-in ids carry no feed segment. For example, a built-in "hello" at 1.0.0 gives
        // "packages-hello.1.0.0", while feed "Feeds-1" gives "packages-Feeds-1-hello.1.0.0".
        var feedSpecification = feedType == FeedType.BuiltIn ? string.Empty : "-" + feedId;
        return $"packages{feedSpecification}-{packageId}.{packageVersion}";
    }

    /// <summary>
    ///     Extracts the packageId and version from the id of the resource.
    ///     If the input id is that of a folder resource then this function returns null
    /// </summary>
    public static (string PackageId, IVersion Version)? ParseResourceVersion(string id)
    {
        // Folders don't have a version
        if (id.Contains("-feeds-"))
            return null;

        return PackageIdentity.TryParsePackageIdAndVersion(PackageIdRegex.Replace(id, ""));
    }
}
