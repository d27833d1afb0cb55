/*
 * Releases a package lock on a destination machine by running PackageLockReleaserRunner with an
 * IPackageLockReleaser, which the unit-of-work executor hands in with its own cancellation token.
 * The outcome is Complete in every case. A successful release and any thrown exception both end
 * normally, and a failure is only recorded as a warning in the task log.
 */
using System;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.ReleasePackageLocks;

public class ServiceBasedReleasePackageLocksStrategy : IReleasePackageLocksStrategy
{
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ServiceBasedReleasePackageLocksStrategy(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public async Task<ExecutionOutcome> ReleasePackageLock(
        ReleasePackageLockMachineExecutionId releasePackageLockMachineExecutionId,
        ExecutionsMachine destinationMachine,
        string taskId,
        CorrelationId correlationId,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        ITaskLog taskLog,
        IExecutionCancellation executionCancellation)
    {
        try
        {
            // Execute receives the lambda, the operation cancellation token and this method's
            // name. The lambda passes the destination machine, task id and task log through to the
            // runner.
            await unitOfWorkExecutor.Execute<IPackageLockReleaser>(
                async (releasePackageLockTask, ct) =>
                {
                    await PackageLockReleaserRunner.ReleasePackageLock(releasePackageLockTask, destinationMachine, taskId, taskLog, ct);
                },
                executionCancellation.OperationCancellationToken,
                nameof(ReleasePackageLock));

            return ExecutionOutcome.Complete();
        }
        catch (Exception ex)
        {
            taskLog.Warn(ex.Message);
            return ExecutionOutcome.Complete();
        }
    }
}
