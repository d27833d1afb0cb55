/*
 * Builds package acquisition information from its DTO. The reference id goes to the constructor,
 * and the acquisition entries are then added one by one.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromPackageAcquisitionInformationDtoToPackageAcquisitionInformation
    {
        public static PackageAcquisitionInformation Map(
            PackageAcquisitionInformationDto packageAcquisitionInformationDto)
        {
            var model = new PackageAcquisitionInformation(
                packageAcquisitionInformationDto.ReferenceId
            );

            foreach (var (key, value) in packageAcquisitionInformationDto.AcquisitionInformation)
            {
                // The null-forgiving operator only silences a nullability warning, so null values
                // are still copied across.
                model.AcquisitionInformation.Add(key, value!);
            }

            return model;
        }
    }
}
