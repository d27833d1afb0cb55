/*
 * Wraps a DTO's correlation id in a core planned step log context, and that is the only field
 * carried across.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPlannedStepLogContextDtoToPlannedStepLogContext
{
    public static PlannedStepLogContext Map(PlannedStepLogContextDto plannedStepLogContextDto)
    {
        return new PlannedStepLogContext(plannedStepLogContextDto.CorrelationId);
    }
}
