/*
 * Maps an execution plan log context DTO to the domain log context, converting each step entry
 * with the step log context mapper and collecting the results into an array.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromExecutionPlanLogContextDtoToExecutionPlanLogContext
{
    /// <summary>
    /// NotNullIfNotNull tells nullable analysis that a non-null argument yields a non-null result.
    /// A null DTO returns null rather than throwing.
    /// </summary>
    [return: NotNullIfNotNull(nameof(executionPlanLogContextDto))]
    public static ExecutionPlanLogContext? Map(ExecutionPlanLogContextDto? executionPlanLogContextDto)
    {
        if (executionPlanLogContextDto == null)
        {
            return null;
        }

        return new ExecutionPlanLogContext(executionPlanLogContextDto.Steps.Select(MapFromStepLogContextDtoToStepLogContext.Map).ToArray());
    }
}
