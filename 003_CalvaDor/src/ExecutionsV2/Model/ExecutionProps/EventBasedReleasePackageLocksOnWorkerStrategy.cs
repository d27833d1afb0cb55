/*
 * Releases package locks on a worker in the event-based pipeline by emitting a message rather than
 * acting directly. The method turns the worker into its DTO form, packs it with the process,
 * correlation, task and execution ids into a ReleasePackageLocksOnPackageWorkerSideEffect, and
 * returns an Executing outcome that carries it.
 */
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition.PackageWorker;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public class EventBasedReleasePackageLocksOnWorkerStrategy : IReleasePackageLocksOnWorkerStrategy
{
    public async Task<ExecutionOutcome> ReleasePackageLocks(
        ExecutionsWorker worker,
        ServerTaskId serverTaskId,
        ITaskLog taskLog,
        ProcessExecutionId processExecutionId,
        CorrelationId correlationId,
        ReleasePackageLocksOnPackageWorkerExecutionId releasePackageLocksOnPackageWorkerExecutionId,
        IExecutionCancellation executionCancellation
    )
    {
        // Awaiting an already completed task only satisfies the async signature; nothing here
        // waits.
        await Task.CompletedTask;
        // Only the raw Value of the server task id goes onto the message, not the typed id.
        var releasePackageLocksOnPackageWorkerSideEffect = new ReleasePackageLocksOnPackageWorkerSideEffect(
            MapFromExecutionsWorkerToExecutionsExecutionsWorkerDto.Map(worker),
            processExecutionId,
            correlationId,
            serverTaskId.Value,
            releasePackageLocksOnPackageWorkerExecutionId
        );

        // Executing, not a finished outcome, is returned, with the side effect attached as a
        // message.
        return ExecutionOutcome.Executing().WithMessages(releasePackageLocksOnPackageWorkerSideEffect);
    }
}
