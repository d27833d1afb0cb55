/*
 * Wraps an ExecutionsV2 retention record into its service bus DTO, carrying the machine id and the
 * retention tokens.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsRequiredRetentionProcessingToRequiredRetentionProcessingDto
    {
        public static RequiredRetentionProcessingDto Map(
            CalvaDor.ExecutionsV2.Model.Planning.RequiredRetentionProcessing packageAcquisitionInformation)
        {
            // The tokens are passed as they are, without the ToList the domain mapper uses; the
            // parameter named packageAcquisitionInformation holds a retention record.
            return new RequiredRetentionProcessingDto(
                packageAcquisitionInformation.MachineId,
                packageAcquisitionInformation.RetentionTokens);
        }
    }
}
