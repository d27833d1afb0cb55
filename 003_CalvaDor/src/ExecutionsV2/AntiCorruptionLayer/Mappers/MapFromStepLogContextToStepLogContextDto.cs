/*
 * Copies a step log context's `Slug` and `CorrelationId` into a `StepLogContextDto`.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromStepLogContextToStepLogContextDto
{
    public static StepLogContextDto Map(StepLogContext stepLogContext)
    {
        return new StepLogContextDto(stepLogContext.Slug, stepLogContext.CorrelationId);
    }
}
