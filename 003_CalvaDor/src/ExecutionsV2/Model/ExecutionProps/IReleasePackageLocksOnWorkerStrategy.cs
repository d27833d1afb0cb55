/*
 * Defines the asynchronous release of package locks held on a given worker for a server task and a
 * process execution. The caller supplies a task log, a correlation id, the id of this release
 * execution and an execution cancellation, and receives an execution outcome.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public interface IReleasePackageLocksOnWorkerStrategy
{
    Task<ExecutionOutcome> ReleasePackageLocks(
        ExecutionsWorker worker,
        ServerTaskId serverTaskId,
        ITaskLog taskLog,
        ProcessExecutionId processExecutionId,
        CorrelationId correlationId,
        ReleasePackageLocksOnPackageWorkerExecutionId releasePackageLocksOnPackageWorkerExecutionId,
        IExecutionCancellation executionCancellation);
}
