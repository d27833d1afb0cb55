/*
 * Converts core retention processing into the executions planning model, keeping `MachineId` and
 * the retention tokens.
 */
using System.Linq;
using CalvaDor.ExecutionsV2.Model.Planning;
using CoreModelRequiredRetentionProcessing = Octopus.Core.Model.Projects.RequiredRetentionProcessing;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromRequiredRetentionProcessingToExecutionsRequiredRetentionProcessing
{
    public static RequiredRetentionProcessing Map(CoreModelRequiredRetentionProcessing requiredRetentionProcessing)
    {
        // `ToList` copies the tokens into a new list, so the result does not follow later changes
        // to the source sequence.
        return new RequiredRetentionProcessing(requiredRetentionProcessing.MachineId,
            requiredRetentionProcessing.RetentionTokens.ToList());
    }
}
