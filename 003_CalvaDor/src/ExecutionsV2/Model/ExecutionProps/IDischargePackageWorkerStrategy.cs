/*
 * Defines one asynchronous operation that discharges a package worker within a process execution.
 * The worker is identified by its pool, worker id and lease id. The caller also supplies a
 * correlation id, the discharge execution's id, a task log and an execution cancellation, and gets
 * an execution outcome back.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public interface IDischargePackageWorkerStrategy
{
    Task<ExecutionOutcome> DischargePackageWorker(
        ProcessExecutionId processExecutionId,
        WorkerPoolId workerPoolId,
        string workerId,
        string leaseId,
        CorrelationId correlationId,
        DischargePackageWorkerExecutionId dischargePackageWorkerExecutionId,
        ITaskLog taskLog,
        IExecutionCancellation executionCancellation);
}
