/*
 * Maps a plan log context to its message DTO, converting every step with
 * MapFromStepLogContextToStepLogContextDto.Map and keeping the steps in their order.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionPlanLogContextToExecutionPlanLogContextDto
    {
        /// <summary>
        /// The attribute tells nullable analysis that a non-null input gives a non-null result; a
        /// null input returns null here rather than throwing.
        /// </summary>
        [return: NotNullIfNotNull("executionPlanLogContext")]
        public static ExecutionPlanLogContextDto Map(ExecutionPlanLogContext executionPlanLogContext)
        {
            if (executionPlanLogContext == null)
            {
                return null;
            }

            return new ExecutionPlanLogContextDto(
                executionPlanLogContext.Steps
                                       .Select(MapFromStepLogContextToStepLogContextDto.Map)
                                       .ToList());
        }
    }
}
