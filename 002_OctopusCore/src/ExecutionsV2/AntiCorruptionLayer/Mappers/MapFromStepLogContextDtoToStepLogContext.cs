/*
 * Builds a step log context from the DTO's slug and correlation id, in that constructor order,
 * with no other data carried across.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromStepLogContextDtoToStepLogContext
{
    public static StepLogContext Map(StepLogContextDto stepLogContextDto)
    {
        return new StepLogContext(stepLogContextDto.Slug, stepLogContextDto.CorrelationId);
    }
}
