/*
 * Flattens a package identity to stored package dictionary into a list of memento DTO items, one
 * per entry.
 */
using System.Linq;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPackageResourceIdentityDictionaryToPackageMementoItemDto
{
    public static List<PackageMementoItemDto> Map(Dictionary<PackageIdentity, StoredPackage> packageDictionary)
    {
        // The stored package is converted in two steps: core to the executions model, then to the
        // DTO. The list follows the dictionary's enumeration order, which `Dictionary` does not
        // guarantee.
        return packageDictionary.Select(kvp =>
                new PackageMementoItemDto(MapFromPackageIdentityToPackageIdentityDto.Map(kvp.Key),
                    MapFromExecutionsStoredPackageToStoredPackageDto.Map(
                        MapFromStoredPackageToExecutionsStoredPackage.Map(kvp.Value))))
            .ToList();
    }
}
