/*
 * Returns MissingPackageInfo values in a HashSet, which drops any that MissingPackageInfo's
 * equality counts as duplicates.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// The missing packages, each package and version once.
/// </summary>
[MessageContract]
public class GetMissingPackagesForReleaseResponse
{
    protected GetMissingPackagesForReleaseResponse()
    {
    }

    public GetMissingPackagesForReleaseResponse(HashSet<MissingPackageInfo> packages)
    {
        Packages = packages;
    }

    /// <summary>
    /// Starts as an empty set, so the protected constructor yields no entries rather than null.
    /// </summary>
    [Required]
    public HashSet<MissingPackageInfo> Packages { get; set; } = new();
}
