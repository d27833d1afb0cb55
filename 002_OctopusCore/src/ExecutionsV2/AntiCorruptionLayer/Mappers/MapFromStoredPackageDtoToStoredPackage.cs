/*
 * Builds a core stored package from its DTO. The package id, version, full path, hash, size and
 * file extension are passed positionally in that order, unchanged.
 */
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromStoredPackageDtoToStoredPackage
{
    public static StoredPackage Map(StoredPackageDto storedPackageDto)
    {
        return new StoredPackage(
            storedPackageDto.PackageId,
            storedPackageDto.Version,
            storedPackageDto.FullPath,
            storedPackageDto.Hash,
            storedPackageDto.Size,
            storedPackageDto.FileExtension);
    }
}
