/*
 * Wraps a planned step's log context in its message DTO, carrying only its CorrelationId.
 */
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsPlannedStepLogContextToPlannedStepLogContextDto
    {
        public static PlannedStepLogContextDto Map(PlannedStepLogContext plannedStepLogContext)
        {
            return new PlannedStepLogContextDto(plannedStepLogContext.CorrelationId);
        }
    }
}
