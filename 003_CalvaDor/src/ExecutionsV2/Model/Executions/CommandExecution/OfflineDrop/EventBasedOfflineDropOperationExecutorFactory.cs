/*
 * Builds a new event-based offline drop executor for each call, bound to the given process, step,
 * machine-execution, planned-action and target ids; the factory keeps no state between calls.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;

public class EventBasedOfflineDropOperationExecutorFactory : IOfflineDropOperationExecutorFactory
{
    public IOfflineDropOperationExecutor Create(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        MachineExecutionId machineExecutionId,
        string plannedActionId,
        MachineId deploymentTargetId)
    {
        return new EventBasedOfflineDropOperationExecutor(
            processExecutionId,
            stepExecutionId,
            machineExecutionId,
            plannedActionId,
            deploymentTargetId);
    }
}
