/*
 * Releases the package locks a worker holds for a server task. It runs inside a unit of work that
 * supplies an IPackageLockReleaser. The call is wrapped by the same non-resilient ExecutionOutcome
 * helper the discharge strategy uses.
 */
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.Model.Executions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model;

public class ServiceBasedReleasePackageLocksOnWorkerStrategy : IReleasePackageLocksOnWorkerStrategy
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ServiceBasedReleasePackageLocksOnWorkerStrategy(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public async Task<ExecutionOutcome> ReleasePackageLocks(ExecutionsWorker worker,
        ServerTaskId serverTaskId,
        ITaskLog taskLog,
        ProcessExecutionId processExecutionId,
        CorrelationId correlationId,
        ReleasePackageLocksOnPackageWorkerExecutionId releasePackageLocksOnPackageWorkerExecutionId,
        IExecutionCancellation executionCancellation)
    {

        // Every layer here uses executionCancellation.OperationCancellationToken directly, not the
        // tokens handed to the lambdas. Cancelling that one token therefore reaches the outcome
        // wrapper, the unit of work and the release call alike.
        return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(async ct =>
            await unitOfWorkExecutor.Execute(
                async (IPackageLockReleaser packageLockReleaser, CancellationToken token) =>
                {
                    // The server task id is unwrapped to its raw Value for the releaser, and the
                    // worker is passed as received.
                    await packageLockReleaser.TryReleasePackageLock(worker, serverTaskId.Value , taskLog, executionCancellation.OperationCancellationToken);
                },
                executionCancellation.OperationCancellationToken,
                nameof(ReleasePackageLocks)
            ), executionCancellation.OperationCancellationToken
        );
    }
}
