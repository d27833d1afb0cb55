/*
 * Rebuilds a core planned action from its DTO. Scalar fields are copied by an object initializer,
 * and the condition goes through its own mapper. The context entries are added afterwards into the
 * collection the new model already holds.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPlannedActionDtoToPlannedAction
{
    public static PlannedAction Map(PlannedActionDto plannedActionDto)
    {
        var model = new PlannedAction
        {
            ActionId = plannedActionDto.ActionId,
            Name = plannedActionDto.Name,
            ActionType = plannedActionDto.ActionType,
            Version = plannedActionDto.Version,
            MachineId = plannedActionDto.MachineId,
            IsPackageStep = plannedActionDto.IsPackageStep,
            IsRequired = plannedActionDto.IsRequired,
            WorkerPoolId = plannedActionDto.WorkerPoolId,
            Condition = DeploymentActionConditionMapper.Map(plannedActionDto.Condition),
            IsFromStepPackage = plannedActionDto.IsFromStepPackage,
            TriggeringActionId = plannedActionDto.TriggeringActionId,
            TriggeringActionName = plannedActionDto.TriggeringActionName,
            ProcessTemplateConsumingActionName = plannedActionDto.ProcessTemplateConsumingActionName,
        };
        // The context is filled entry by entry because the initializer does not set it. Entries
        // are added in the DTO's enumeration order.
        foreach (var (key, value) in plannedActionDto.Context)
        {
            model.Context.Add(key, value);
        }
        return model;
    }
}
