/*
 * Converts a stored package DTO into the planning `StoredPackage`, copying id, version, path,
 * hash, size and file extension in that order.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromStoredPackageDtoToExecutionsStoredPackage
{
    public static StoredPackage Map(StoredPackageDto storedPackage)
    {
        return new StoredPackage(storedPackage.PackageId, storedPackage.Version, storedPackage.FullPath,
            storedPackage.Hash, storedPackage.Size, storedPackage.FileExtension);
    }
}
