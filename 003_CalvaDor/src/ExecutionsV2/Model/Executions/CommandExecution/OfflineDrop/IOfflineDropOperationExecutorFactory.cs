/*
 * Creates an offline drop operation executor bound to one process, step and machine execution, one
 * planned action id and one deployment target; the executor's own methods take none of these ids.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;

public interface IOfflineDropOperationExecutorFactory
{
    IOfflineDropOperationExecutor Create(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        MachineExecutionId machineExecutionId,
        string plannedActionId,
        MachineId deploymentTargetId);
}
