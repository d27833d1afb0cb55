/*
 * Converts an ExecutionsV2 planning retention record into the Core projects
 * RequiredRetentionProcessing, keeping the machine id and the retention tokens.
 */
using System.Linq;
using Octopus.Core.Model.Projects;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsRequiredRetentionProcessingToRequiredRetentionProcessing
    {
        public static RequiredRetentionProcessing Map(CalvaDor.ExecutionsV2.Model.Planning.RequiredRetentionProcessing requiredRetentionProcessing)
        {
            // ToList builds a new list from the tokens, so the result does not share the source
            // collection.
            return new RequiredRetentionProcessing(
                requiredRetentionProcessing.MachineId,
                requiredRetentionProcessing.RetentionTokens.ToList());
        }
    }
}
