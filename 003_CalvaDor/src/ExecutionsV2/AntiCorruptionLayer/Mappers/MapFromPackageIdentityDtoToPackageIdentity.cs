/*
 * Converts a package identity DTO into the core `PackageIdentity` by copying Id, Version and
 * FeedId.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPackageIdentityDtoToPackageIdentity
{
    /// <summary>
    /// A null DTO returns null. The attribute lets nullable analysis treat the result as non-null
    /// whenever the argument is non-null.
    /// </summary>
    [return: NotNullIfNotNull(nameof(dto))]
    public static PackageIdentity? Map(PackageIdentityDto? dto)
    {
        if (dto is null)
            return null;

        return new PackageIdentity(dto.Id, dto.Version, dto.FeedId);
    }
}
