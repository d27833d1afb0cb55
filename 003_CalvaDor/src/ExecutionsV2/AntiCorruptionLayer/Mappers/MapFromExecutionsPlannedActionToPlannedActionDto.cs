/*
 * Flattens a planned action into PlannedActionDto by passing each property by position, with the
 * condition and context handed over as they are.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Core.ExecutionsV2.Planning;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsPlannedActionToPlannedActionDto
    {
        public static PlannedActionDto Map(PlannedAction plannedAction)
        {
            // Argument order must match the PlannedActionDto constructor. Context sits between
            // MachineId and IsPackageStep here, unlike the core model mapper, which appends it
            // last.
            return new PlannedActionDto(plannedAction.ActionId, plannedAction.Name,
                plannedAction.ActionType,
                plannedAction.Version,
                plannedAction.MachineId,
                plannedAction.Context,
                plannedAction.IsPackageStep,
                plannedAction.IsRequired,
                plannedAction.WorkerPoolId,
                plannedAction.Condition,
                plannedAction.IsFromStepPackage,
                plannedAction.TriggeringActionId,
                plannedAction.TriggeringActionName,
                plannedAction.ProcessTemplateConsumingActionName);
        }
    }
}
