/*
 * Rebuilds the package downloader memento from a list of DTO items. Each item becomes one
 * dictionary entry, keyed by its mapped package identity, with its mapped stored package as the
 * value.
 */
using System.Linq;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.Packages;
using static Octopus.Core.Packages.DeploymentPackageDownloader;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPackageIdentityMementoDtoListToPackageIdentityMemento
{
    public static Memento<PackageIdentity, StoredPackage> Map(List<PackageMementoItemDto> dtoList)
    {
        // `ToDictionary` throws `ArgumentException` if two items map to equal identities. It
        // throws `ArgumentNullException` if an item's identity is null, because the identity
        // mapper then returns a null key. An empty list passes an empty dictionary.
        return Memento<PackageIdentity, StoredPackage>.CreateFrom(
            dtoList.ToDictionary(
                item => MapFromPackageIdentityDtoToPackageIdentity.Map(item.PackageIdentity),
                item => MapFromStoredPackageDtoToStoredPackage.Map(item.StoredPackage)));
    }
}
