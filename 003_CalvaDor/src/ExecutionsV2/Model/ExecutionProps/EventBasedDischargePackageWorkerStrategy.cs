/*
 * Discharges a package worker in the event-based pipeline by emitting a message rather than acting
 * directly. The method packs the pool, worker, lease and correlation ids into a
 * ReleasePackageWorkerSideEffect and returns an Executing outcome that carries it.
 */
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public class EventBasedDischargePackageWorkerStrategy : IDischargePackageWorkerStrategy
{
    public async Task<ExecutionOutcome> DischargePackageWorker(
        ProcessExecutionId processExecutionId,
        WorkerPoolId workerPoolId,
        string workerId,
        string leaseId,
        CorrelationId correlationId,
        DischargePackageWorkerExecutionId dischargePackageWorkerExecutionId,
        ITaskLog taskLog,
        IExecutionCancellation executionCancellation
    )
    {
        // Awaiting an already completed task only satisfies the async signature; the method runs
        // synchronously.
        await Task.CompletedTask;
        var releasePackageWorkerSideEffect = new ReleasePackageWorkerSideEffect(
            processExecutionId,
            dischargePackageWorkerExecutionId,
            workerPoolId,
            workerId,
            leaseId,
            correlationId
        );

        // Returns Executing rather than a finished outcome, with the side effect attached as a
        // message on it.
        return ExecutionOutcome.Executing().WithMessages(releasePackageWorkerSideEffect);
    }
}
