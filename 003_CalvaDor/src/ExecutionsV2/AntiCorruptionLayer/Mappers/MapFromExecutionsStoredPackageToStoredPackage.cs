/*
 * Copies an ExecutionsV2 stored package's id, version, full path, hash, size and file extension
 * into the Core packages StoredPackage.
 */
using Octopus.Core.Packages;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public class MapFromExecutionsStoredPackageToStoredPackage
    {
        public static StoredPackage Map(
            CalvaDor.ExecutionsV2.Model.Planning.StoredPackage storedPackage)
        {
            // Arguments are positional and follow the same order as the StoredPackageDto mapper.
            return new StoredPackage(
                storedPackage.PackageId,
                storedPackage.Version,
                storedPackage.FullPath,
                storedPackage.Hash,
                storedPackage.Size,
                storedPackage.FileExtension);
        }
    }
}
