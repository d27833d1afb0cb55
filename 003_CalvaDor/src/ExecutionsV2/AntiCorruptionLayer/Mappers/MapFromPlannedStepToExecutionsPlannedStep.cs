/*
 * Copies a core planned step into the ExecutionsV2 `PlannedStep`. Every action goes through the
 * planned-action mapper, and the condition and start trigger go through their own mappers.
 */
using System.Linq;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Executions;
using CoreModelProjects = Octopus.Core.Model.Projects;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPlannedStepToExecutionsPlannedStep
{
    public static PlannedStep Map(CoreModelProjects.PlannedStep plannedStep)
    {
        // `ToList` builds the action list eagerly, so later changes to the source's actions do not
        // show in the result. The source's actions keep their order.
        var actions =
            plannedStep.Actions.Select(MapFromPlannedActionToExecutionsPlannedAction.Map).ToList();

        // The constructor takes the correlation id from `LogContext`, so a null `LogContext`
        // throws. `Slug` is copied separately from the step itself.
        return new PlannedStep(plannedStep.LogContext.CorrelationId)
        {
            StepId = plannedStep.StepId,
            Slug = plannedStep.Slug,
            Name = plannedStep.Name,
            UseGuidance = plannedStep.UseGuidance,
            Condition = ExecutionStepConditionMapper.Map(plannedStep.Condition),
            StartTrigger = ExecutionStepStartTriggerMapper.Map(plannedStep.StartTrigger),
            Actions = actions,
            Failed = plannedStep.Failed,
            HasTargetRoles = plannedStep.HasTargetRoles,
            EnsurePackageAcquisition = plannedStep.EnsurePackageAcquisition,
            CanRunInParallelWithPackageAcquisition = plannedStep.CanRunInParallelWithPackageAcquisition,
        };
    }
}
