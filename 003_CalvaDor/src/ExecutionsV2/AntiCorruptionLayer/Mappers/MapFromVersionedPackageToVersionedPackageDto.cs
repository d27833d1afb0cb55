/*
 * Copies the package id and version of any `IVersionedPackage` implementation into a
 * `VersionedPackageDto`.
 */
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromVersionedPackageToVersionedPackageDto
{
    public static VersionedPackageDto Map(IVersionedPackage versionedPackage)
    {
        return new VersionedPackageDto(versionedPackage.PackageId, versionedPackage.Version);
    }
}
