/*
 * Rebuilds a core planned step from its DTO. Each planned action goes through the action mapper,
 * and the condition and start trigger go through their own mappers. The remaining flags are copied
 * as they are.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPlannedStepDtoToPlannedStep
{
    public static PlannedStep Map(PlannedStepDto plannedStepDto)
    {
        var actions = plannedStepDto.Actions.Select(MapFromPlannedActionDtoToPlannedAction.Map).ToList();

        // The log context DTO is mapped to a full log context only to read its correlation id,
        // which is the one value the step constructor takes.
        return new PlannedStep( MapFromPlannedStepLogContextDtoToPlannedStepLogContext.Map(plannedStepDto.LogContext).CorrelationId)
        {
            StepId = plannedStepDto.StepId,
            Slug = plannedStepDto.Slug,
            Name = plannedStepDto.Name,
            UseGuidance = plannedStepDto.UseGuidance,
            Condition = DeploymentStepConditionMapper.Map(plannedStepDto.Condition),
            StartTrigger = DeploymentStepStartTriggerMapper.Map(plannedStepDto.StartTrigger),
            Actions = actions,
            Failed = plannedStepDto.Failed,
            HasTargetRoles = plannedStepDto.HasTargetRoles,
            EnsurePackageAcquisition = plannedStepDto.EnsurePackageAcquisition,
            CanRunInParallelWithPackageAcquisition = plannedStepDto.CanRunInParallelWithPackageAcquisition,
        };
    }
}
