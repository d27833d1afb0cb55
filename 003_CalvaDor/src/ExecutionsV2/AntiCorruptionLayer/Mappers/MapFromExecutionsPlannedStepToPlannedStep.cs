/*
 * Converts an ExecutionsV2 planned step into the Core projects PlannedStep. Each planned action is
 * mapped first, then the step properties are set through an object initializer. Condition and
 * start trigger go through their own mappers, and the log context's correlation id goes to the
 * constructor.
 */
using System.Linq;
using Octopus.Core.Model.Projects;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsPlannedStepToPlannedStep
    {
        public static PlannedStep Map(Octopus.Core.ExecutionsV2.Planning.PlannedStep plannedStep)
        {
            // Actions are converted before construction and collected with ToList, so the step
            // holds a fixed list in source order.
            var actions = plannedStep.Actions
                .Select(MapFromExecutionsPlannedActionToPlannedAction.Map)
                .ToList();

            // Only the correlation id is taken from LogContext, whereas the DTO mapper carries the
            // whole log context.
            return new PlannedStep(plannedStep.LogContext.CorrelationId)
            {
                StepId = plannedStep.StepId,
                Slug = plannedStep.Slug,
                Name = plannedStep.Name,
                UseGuidance = plannedStep.UseGuidance,
                Condition = Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers.DeploymentStepConditionMapper.Map(plannedStep.Condition),
                StartTrigger = Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers.DeploymentStepStartTriggerMapper.Map(plannedStep.StartTrigger),
                Actions = actions,
                Failed = plannedStep.Failed,
                HasTargetRoles = plannedStep.HasTargetRoles,
                EnsurePackageAcquisition = plannedStep.EnsurePackageAcquisition,
                CanRunInParallelWithPackageAcquisition = plannedStep.CanRunInParallelWithPackageAcquisition
            };
        }
    }
}
