/*
 * Builds the message DTO for package acquisition information by passing the reference id and the
 * AcquisitionInformation collection to its constructor.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsPackageAcquisitionInformationToPackageAcquisitionInformationDto
    {
        public static PackageAcquisitionInformationDto Map(PackageAcquisitionInformation packageAcquisitionInformation)
        {
            return new PackageAcquisitionInformationDto(packageAcquisitionInformation.ReferenceId, packageAcquisitionInformation.AcquisitionInformation);
        }
    }
}
