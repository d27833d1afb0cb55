/*
 * Hands out executors for offline drop operations. Create ignores every identifier it receives and
 * returns the single executor injected through the constructor, so all callers share one instance.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;

public class ServiceBasedOfflineDropOperationExecutorFactory : IOfflineDropOperationExecutorFactory
{
    private readonly ServiceBasedOfflineDropOperationExecutor serviceBasedOfflineDropOperationExecutor;

    public ServiceBasedOfflineDropOperationExecutorFactory(ServiceBasedOfflineDropOperationExecutor serviceBasedOfflineDropOperationExecutor)
    {
        this.serviceBasedOfflineDropOperationExecutor = serviceBasedOfflineDropOperationExecutor;
    }

    public IOfflineDropOperationExecutor Create(ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        MachineExecutionId machineExecutionId,
        string plannedActionId,
        MachineId deploymentTargetId)
    {
        // The same instance serves every step and machine; it holds only its injected services and
        // no per-call state.
        return serviceBasedOfflineDropOperationExecutor;
    }
}
