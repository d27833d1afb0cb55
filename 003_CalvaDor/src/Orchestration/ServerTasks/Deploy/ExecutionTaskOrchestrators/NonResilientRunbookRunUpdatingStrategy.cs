/*
 * Updates runbook runs as an execution pauses, completes, starts or resumes, and is cancelled.
 * Pausing and completing both persist the plan through PersistPlan. Completing then raises the
 * runbook run completion events and cleans up the run, each in its own unit of work and in that
 * order. Starting or resuming raises one event inside the non-resilient outcome wrapper, and
 * cancelling does nothing.
 */
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.ExecutionsV2.Completion;
using Octopus.Core.ExecutionsV2.Starting;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.ShouldNeverHappen;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.V2;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTaskOrchestrators;

/// <summary>
/// Non-resilient execution updating strategy for runbook runs.
/// </summary>
public class NonResilientRunbookRunUpdatingStrategy : IExecutionUpdatingStrategy
{
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public NonResilientRunbookRunUpdatingStrategy(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    /// <summary>
    /// When the plan is paused, the plan is persisted
    /// </summary>
    public async Task<ExecutionOutcome> Pause(ExecutionPlan plan,
        ProcessExecutionId processExecutionId,
        IExecutionCancellation executionCancellation)
    {
        await PersistPlan(plan, executionCancellation);
        // Pausing reports the same Complete outcome that CompleteExecution returns.
        return ExecutionOutcome.Complete();
    }

    /// <summary>
    /// When the execution completes, the Runbook is completed, and the plan is persisted
    /// </summary>
    public async Task<ExecutionOutcome> CompleteExecution(ExecutionPlan plan,
        ServerTaskId serverTaskId,
        CorrelationId serverTaskCorrelationId,
        Instant completedAt,
        Instant createdAt,
        ProcessExecutionId processExecutionId,
        IExecutionCancellation executionCancellation)
    {
        // Persisting first means the final plan state is stored before completion events are
        // raised and before cleanup runs.
        await PersistPlan(plan, executionCancellation);

        // Raise the runbook run completion events before cleaning up
        await unitOfWorkExecutor.Execute<RunbookCompleter, IReadOnlyDocumentStore<RunbookRun, string>>(
            async (executionCompleter, runbookRunDocumentStore, ct) =>
            {
                // The runbook run is loaded by the id derived from the plan's
                // ModellingExecutionId, the same id later passed to Cleanup.
                var runbookRun = await runbookRunDocumentStore.GetAsync(plan.ModellingExecutionId.ToRunbookRunId().Value, ct);
                // The events receive the plan's FailureEncountered flag and the manifest
                // variables, along with the completion time and the correlation id.
                await executionCompleter.RaiseEvents(
                    completedAt,
                    runbookRun,
                    plan.State.FailureEncountered,
                    plan.Manifest.Variables,
                    serverTaskCorrelationId,
                    ct);
            },
            executionCancellation.OperationCancellationToken,
            nameof(CompleteExecution));

        // Cleanup runs in a separate unit of work that starts only after the event-raising unit of
        // work has returned, so events are raised against the run before it is cleaned up.
        await unitOfWorkExecutor.Execute<RunbookCompleter>(
            async (executionCompleter, ct) =>
            {
                await executionCompleter.Cleanup(plan.ModellingExecutionId.ToRunbookRunId().Value, ct);
            },
            executionCancellation.OperationCancellationToken,
            nameof(CompleteExecution));

        return ExecutionOutcome.Complete();
    }

    /// <summary>
    /// When the execution is starting or resuming, a runbook run started or resumed event is raised
    /// </summary>
    public async Task<ExecutionOutcome> RaiseStartedOrResumedEvent(ExecutionPlan plan,
        CorrelationId serverTaskCorrelationId,
        IExecutionCancellation executionCancellation)
    {
        // CreateOutcomeForNonResilientExecutionAsync wraps the event raising. It is given the
        // operation cancellation token and supplies the token that the unit of work below uses.
        return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(async ct =>
        {
            await unitOfWorkExecutor.Execute<ExecutionStartOrResumeEventRaiser>(
                async (executionStartOrResumeEventRaiser, uowCt) =>
                {
                    // WasResumed is passed through, so the raiser is told whether this is a fresh
                    // start or a resume. The execution and owner ids are converted to runbook run
                    // types first.
                    await executionStartOrResumeEventRaiser.RaiseRunbookRunEvent(plan.WasResumed,
                        plan.Execution.SpaceId,
                        plan.Execution.ProjectId,
                        plan.Execution.ExecutionOwnerId.ToRunbookRunOwnerId(),
                        plan.Execution.Id.ToRunbookRunId().ToRunbookRunId(),
                        plan.Execution.EnvironmentId,
                        plan.Execution.TenantId,
                        serverTaskCorrelationId,
                        uowCt);
                }, ct, nameof(RaiseStartedOrResumedEvent));
        }, executionCancellation.OperationCancellationToken);
    }

    public async Task<ExecutionOutcome> RaiseCancelledEvent(ExecutionPlan plan,
        ServerTaskId serverTaskId,
        CorrelationId serverTaskCorrelationId,
        IExecutionCancellation executionCancellation,
        Instant createdAt,
        ProcessExecutionId processExecutionId)
    {
        // No cancellation event is raised for runbook runs here. The awaited completed task keeps
        // the method async, and it returns Complete at once.
        await Task.CompletedTask;
        return ExecutionOutcome.Complete();
    }

    /// <summary>
    /// Maps the plan's execution state to a deployment state and reads the persistence details from
    /// the plan before opening the unit of work, then hands both to the persister in one call.
    /// </summary>
    private async Task PersistPlan(ExecutionPlan plan, IExecutionCancellation executionCancellation)
    {
        var deploymentState = MapFromExecutionsDeploymentStateToDeploymentState.Map(plan.State);
        var persistenceDetails = plan.GetPersistenceDetails();
        await unitOfWorkExecutor.Execute<IExecutionPlanPersister>(
            async (executionCompleter, ct) => await executionCompleter.Persist(
                persistenceDetails.ExecutionId,
                persistenceDetails.ExecutionType,
                persistenceDetails.ProjectId,
                deploymentState,
                persistenceDetails.UniqueAcquiredPackageIds,
                persistenceDetails.UniqueAcquiredGitResourceIds,
                persistenceDetails.ExecutionPlanLogContext,
                persistenceDetails.VariableCollection,
                ct),
            executionCancellation.OperationCancellationToken,
            nameof(PersistPlan));
    }
}
