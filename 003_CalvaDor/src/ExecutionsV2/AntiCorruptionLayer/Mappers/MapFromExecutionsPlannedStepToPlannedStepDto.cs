/*
 * Builds the service bus PlannedStepDto from an ExecutionsV2 planned step, converting the actions
 * and the log context through their own DTO mappers and passing the other fields positionally.
 */
using System.Linq;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsPlannedStepToPlannedStepDto
    {
        public static PlannedStepDto Map(Octopus.Core.ExecutionsV2.Planning.PlannedStep plannedStep)
        {
            var plannedActionDtos = plannedStep.Actions.Select(MapFromExecutionsPlannedActionToPlannedActionDto.Map)
                .ToList();

            // Condition and StartTrigger pass through unchanged here, while the domain PlannedStep
            // mapper converts them; argument order must follow the DTO constructor.
            return new PlannedStepDto(
                plannedStep.StepId,
                plannedStep.Slug,
                plannedStep.Name,
                plannedStep.UseGuidance,
                plannedStep.Condition,
                plannedStep.StartTrigger,
                plannedStep.Failed,
                plannedActionDtos,
                MapFromExecutionsPlannedStepLogContextToPlannedStepLogContextDto.Map(plannedStep.LogContext),
                plannedStep.HasTargetRoles,
                plannedStep.EnsurePackageAcquisition,
                plannedStep.CanRunInParallelWithPackageAcquisition);
        }
    }
}
