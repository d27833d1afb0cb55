/*
 * Converts a core `PackageIdentity` into its message DTO, the reverse of the DTO-to-identity
 * mapper.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPackageIdentityToPackageIdentityDto
{
    /// <summary>
    /// Null input yields null output. The attribute promises a non-null result for a non-null
    /// argument, so callers need no null check in that case.
    /// </summary>
    [return: NotNullIfNotNull(nameof(packageIdentity))]
    public static PackageIdentityDto? Map(PackageIdentity? packageIdentity)
    {
        if (packageIdentity is null)
            return null;

        return new PackageIdentityDto(packageIdentity.Id, packageIdentity.Version, packageIdentity.FeedId);
    }
}
