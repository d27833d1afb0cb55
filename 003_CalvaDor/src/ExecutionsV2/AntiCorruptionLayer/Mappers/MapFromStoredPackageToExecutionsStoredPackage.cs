/*
 * Converts a core stored package into the planning `StoredPackage` with the same six fields, in
 * the same order as the DTO mapper.
 */
using CalvaDor.ExecutionsV2.Model.Planning;
using CoreModelStoredPackage = Octopus.Core.Packages.StoredPackage;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromStoredPackageToExecutionsStoredPackage
{
    public static StoredPackage Map(CoreModelStoredPackage storedPackage)
    {
        return new StoredPackage(storedPackage.PackageId, storedPackage.Version, storedPackage.FullPath,
            storedPackage.Hash, storedPackage.Size, storedPackage.FileExtension);
    }
}
