/*
 * Copies a core planned action into the ExecutionsV2 planning `PlannedAction`. Its condition is
 * converted by `ExecutionActionConditionMapper`, and its context entries are appended after
 * construction.
 */
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.CoreUtilities.Extensions;
using CoreModelProjects = Octopus.Core.Model.Projects;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPlannedActionToExecutionsPlannedAction
{
    public static PlannedAction Map(CoreModelProjects.PlannedAction plannedAction)
    {
        // Scalar properties are copied one-to-one. Only `Condition` changes type on the way
        // across.
        var model = new PlannedAction
        {
            ActionId = plannedAction.ActionId,
            Name = plannedAction.Name,
            ActionType = plannedAction.ActionType,
            Version = plannedAction.Version,
            MachineId = plannedAction.MachineId,
            IsPackageStep = plannedAction.IsPackageStep,
            IsRequired = plannedAction.IsRequired,
            WorkerPoolId = plannedAction.WorkerPoolId,
            Condition = ExecutionActionConditionMapper.Map(plannedAction.Condition),
            IsFromStepPackage = plannedAction.IsFromStepPackage,
            TriggeringActionId = plannedAction.TriggeringActionId,
            TriggeringActionName = plannedAction.TriggeringActionName,
            ProcessTemplateConsumingActionName = plannedAction.ProcessTemplateConsumingActionName
        };

        // `Context` is not set in the initializer. Instead, the source entries are added into the
        // collection the new model already holds. That collection must therefore exist once the
        // model is constructed, and the source collection object itself is not shared.
        model.Context.AddRange(plannedAction.Context);
        
        return model;
    }
}
