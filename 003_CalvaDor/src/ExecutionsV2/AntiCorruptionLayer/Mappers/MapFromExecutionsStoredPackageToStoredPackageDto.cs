/*
 * Copies an ExecutionsV2 stored package's id, version, full path, hash, size and file extension
 * into the service bus StoredPackageDto, in the domain mapper's order.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public class MapFromExecutionsStoredPackageToStoredPackageDto
    {
        public static StoredPackageDto Map(
            CalvaDor.ExecutionsV2.Model.Planning.StoredPackage storedPackage)
        {
            // Arguments are positional, so their order must match StoredPackageDto's constructor.
            return new StoredPackageDto(
                storedPackage.PackageId,
                storedPackage.Version,
                storedPackage.FullPath,
                storedPackage.Hash,
                storedPackage.Size,
                storedPackage.FileExtension);
        }
    }
}
