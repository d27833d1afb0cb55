/*
 * Runs one branch of a parallel execution that asks a strategy to release the package locks held
 * by a single leased worker, then waits for a matching result event. Start looks the worker up by
 * WorkerId among the leased workers. If the worker is absent, Start fails at once; otherwise it
 * returns the strategy's outcome. Handle then reacts to success or failed events carrying this
 * execution's Id. It sets Succeeded and finishes the branch, while any other message keeps it
 * executing.
 */
using System.Linq;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition.PackageWorker;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers;

/// <summary>
/// A parallel execution to release the locks on a single package worker
/// </summary>
public class ReleasePackageLocksOnPackageWorkerExecution
    : IOctoParallelExecution<ReleasePackageLocksOnPackageWorkerExecutionProps>
{
    public ReleasePackageLocksOnPackageWorkerExecution(
        ReleasePackageLocksOnPackageWorkerExecutionId id,
        CorrelationId octoParallelCorrelationId,
        string workerId)
    {
        Id = id;
        OctoParallelCorrelationId = octoParallelCorrelationId;
        WorkerId = workerId;
    }

    /// <summary>
    /// The unique ExecutionId for this execution
    /// </summary>
    public ReleasePackageLocksOnPackageWorkerExecutionId Id { get; private set; }

    /// <summary>
    /// The data version for this execution.
    /// </summary>
    public byte[]? DataVersion { get; private set; }

    /// <summary>
    /// The parallel execution id is just the string form of Id.Value, so two instances with equal
    /// Id values share it.
    /// </summary>
    public string OctoParallelExecutionId => Id.Value.ToString();
    public CorrelationId OctoParallelCorrelationId { get; private set; }
    public string WorkerId { get; private set; }

    /// <inheritdoc />
    public bool? Succeeded { get; set; }

    /// <inheritdoc />
    public async Task<ExecutionOutcome> Start(
        ReleasePackageLocksOnPackageWorkerExecutionProps props,
        IExecutionCancellation executionCancellation)
    {
        // Uses ordinary string equality, so the match is exact and case-sensitive; the result is
        // null when no leased worker has this id.
        var worker = props.PackageWorkerLeases.GetAllLeasedPackageWorkers()
            .FirstOrDefault(w => w.Id == WorkerId);

        // The log is keyed by the correlation id shared by the parallel group, so this branch
        // writes into the group's log.
        var taskLog = props.TaskLogFactory.Create(OctoParallelCorrelationId);

        // A missing worker fails this branch without calling the strategy and leaves Succeeded
        // unset, since only Handle assigns it.
        if (worker == null)
        {
            taskLog.Verbose($"Worker {WorkerId} not found, packages will be released eventually.");
            return ExecutionOutcome.Failed(
                KnownExecutionError.CreateGeneralError(
                    $"Worker {WorkerId} not found, packages will be released eventually."));
        }

        return await props.ReleasePackageLocksOnWorkerStrategy.ReleasePackageLocks(
            worker,
            props.ServerTaskId,
            taskLog,
            props.ProcessExecutionId,
            OctoParallelCorrelationId,
            Id,
            executionCancellation);
    }

    /// <inheritdoc />
    public async Task<ExecutionOutcome> Handle(
        ReleasePackageLocksOnPackageWorkerExecutionProps props,
        IMessage message,
        IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;

        switch (message)
        {
            // The Id guard keeps an event addressed to another execution from completing this one;
            // such an event falls through to the Executing outcome below.
            case ReleasePackageLocksOnPackageWorkerSuccessfulEvent successEvent
                when Id.Equals(successEvent.ReleasePackageLocksOnPackageWorkerExecutionId):

                return HandleSuccess(successEvent);

            case ReleasePackageLocksOnPackageWorkerFailedEvent failedEvent
                when Id.Equals(failedEvent.ReleasePackageLocksOnPackageWorkerExecutionId):
                return HandleFailure(failedEvent);
        }

        // Any unmatched message, including a result event for a different execution id, leaves
        // this execution running.
        return ExecutionOutcome.Executing();
    }

    private ExecutionOutcome HandleSuccess(
        ReleasePackageLocksOnPackageWorkerSuccessfulEvent successEvent)
    {
        Succeeded = true;
        return ExecutionOutcome.Complete();
    }

    private ExecutionOutcome HandleFailure(
        ReleasePackageLocksOnPackageWorkerFailedEvent failedEvent)
    {
        Succeeded = false;
            // The event carries the error as a message DTO, which is mapped to the domain error
            // type that the failed outcome needs.
            return ExecutionOutcome.Failed(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(failedEvent.Exception));
        }
}
