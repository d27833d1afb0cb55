/*
 * Converts a planning PlannedAction into the core model PlannedAction of the same name. Scalar
 * properties are copied in an object initializer, the condition is converted, and the context
 * entries are appended afterwards.
 */
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.ExecutionsV2.Planning;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsPlannedActionToPlannedAction
    {
        public static Octopus.Core.Model.Projects.PlannedAction Map(PlannedAction executionsPlannedAction)
        {
            var plannedAction = new Octopus.Core.Model.Projects.PlannedAction
            {
                ActionId = executionsPlannedAction.ActionId,
                Name = executionsPlannedAction.Name,
                ActionType = executionsPlannedAction.ActionType,
                Version = executionsPlannedAction.Version,
                MachineId = executionsPlannedAction.MachineId,
                IsPackageStep = executionsPlannedAction.IsPackageStep,
                IsRequired = executionsPlannedAction.IsRequired,
                WorkerPoolId = executionsPlannedAction.WorkerPoolId,
                Condition = Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers.DeploymentActionConditionMapper.Map(executionsPlannedAction.Condition),
                IsFromStepPackage = executionsPlannedAction.IsFromStepPackage,
                TriggeringActionId = executionsPlannedAction.TriggeringActionId,
                TriggeringActionName = executionsPlannedAction.TriggeringActionName,
                ProcessTemplateConsumingActionName = executionsPlannedAction.ProcessTemplateConsumingActionName
            };
            // Context is filled after construction by appending to the collection the new object
            // already holds; it is not set in the initializer.
            plannedAction.Context.AddRange(executionsPlannedAction.Context);
            return plannedAction;
        }
    }
}
