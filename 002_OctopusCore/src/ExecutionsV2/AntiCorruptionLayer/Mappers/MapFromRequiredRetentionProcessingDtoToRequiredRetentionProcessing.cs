/*
 * Converts a retention processing DTO for one machine into the core model. The retention tokens
 * are copied into a new list, so the model holds its own collection.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromRequiredRetentionProcessingDtoToRequiredRetentionProcessing
{
    public static RequiredRetentionProcessing Map(
        RequiredRetentionProcessingDto requiredRetentionProcessingDto)
    {
        return new RequiredRetentionProcessing(
            requiredRetentionProcessingDto.MachineId,
            requiredRetentionProcessingDto.RetentionTokens.ToList()
        );
    }
}
