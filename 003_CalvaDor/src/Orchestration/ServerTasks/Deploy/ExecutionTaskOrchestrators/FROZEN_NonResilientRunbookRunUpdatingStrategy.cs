/*
 * Drives a runbook run's persistence and lifecycle events from an ExecutionPlan, and runs each
 * step in its own unit of work. Pause and CompleteExecution save the plan the same way the
 * deployment strategy does. Completion then loads the runbook run by its string ID, raises
 * completion events through FROZEN_RunbookCompleter and runs cleanup through RunbookCompleter in a
 * later unit of work. Started and resumed notifications are built as RunbookRunEventV2 from the
 * plan's Execution, and the cancel hook publishes nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.ExecutionsV2.Completion;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.Orchestration.ServerTasks.Deploy.V2;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTaskOrchestrators;

public class FROZEN_NonResilientRunbookRunUpdatingStrategy(ExecutionPlan plan, ITaskLog taskLog, IUnitOfWorkExecutor unitOfWorkExecutor) : IFROZEN_ExecutionUpdatingStrategy
{
    /// <summary>
    /// Pausing saves the plan's current state and raises no event.
    /// </summary>
    public async Task Pause(CancellationToken cancellationToken)
    {
        await PersistPlan(cancellationToken);
    }

    public async Task CompleteExecution(Instant timestamp, CancellationToken cancellationToken)
    {
        // Saving first means the stored state reflects the final outcome before completion events
        // are raised.
        await PersistPlan(cancellationToken);
        
        // The runbook run store is keyed by string, so the typed runbook run ID is unwrapped with
        // Value. The concrete FROZEN_RunbookCompleter and the read-only store share one unit of
        // work.
        await unitOfWorkExecutor.Execute<FROZEN_RunbookCompleter, IReadOnlyDocumentStore<Core.Model.Projects.RunbookRun, string>>(
            async (executionCompleter, runbookRunDocumentStore, ct) =>
            {
                var runbookRun = await runbookRunDocumentStore.GetAsync(plan.ModellingExecutionId.ToRunbookRunId().Value, ct);
                
                // The plan's failure flag and manifest variables decide what the completer raises.
                await executionCompleter.RaiseEvents(
                    timestamp,
                    runbookRun,
                    plan.State.FailureEncountered,
                    plan.Manifest.Variables,
                    taskLog,
                    ct
                );
            },
            cancellationToken,
            "CompleteExecution");
        
        // Cleanup runs in its own unit of work only after the events above have been raised, and
        // it uses RunbookCompleter rather than the FROZEN_ type.
        await unitOfWorkExecutor.Execute<RunbookCompleter>(async (executionCompleter, ct) =>
            {
                await executionCompleter.Cleanup(plan.ModellingExecutionId.ToRunbookRunId().Value, ct);
            },
            cancellationToken,
            "CompleteExecution");
    }

    public async Task RaiseStartedOrResumedEvent(CancellationToken cancellationToken)
    {
        await unitOfWorkExecutor.Execute<IMediator>(async (mediator, ct) =>
            {
                // Every field comes from the plan's Execution and not from a stored runbook run.
                // When WasResumed is true the event is RunbookRunResumed, and otherwise
                // RunbookRunStarted.
                var runbookRunEventV2 = new RunbookRunEventV2(
                    plan.Execution.SpaceId,
                    plan.Execution.ProjectId,
                    plan.Execution.ExecutionOwnerId.ToRunbookRunOwnerId(),
                    plan.Execution.Id.ToRunbookRunId().ToRunbookRunId(),
                    plan.Execution.EnvironmentId,
                    taskLog.CorrelationId.ToCorrelationId(),
                    plan.WasResumed ? RunbookRunEventType.RunbookRunResumed : RunbookRunEventType.RunbookRunStarted )
                {
                    TenantId = plan.Execution.TenantId
                };
                
                // The event is published inside the same unit of work that supplied the mediator.
                await mediator.Publish(runbookRunEventV2, ct);
            },
            cancellationToken,
            nameof(RaiseStartedOrResumedEvent));
    }

    public async Task RaiseCancelledEvent(CancellationToken cancellationToken)
    {
        // Completes at once, so cancelling a runbook run through this strategy raises no event and
        // persists nothing.
        await Task.CompletedTask;
    }

    async Task PersistPlan(CancellationToken cancellationToken)
    {
        // The plan state goes through the same deployment-state mapper used for deployments, so a
        // runbook run's plan is stored in that shape. The persistence details are gathered before
        // the unit of work begins.
        var deploymentState = MapFromExecutionsDeploymentStateToDeploymentState.Map(plan.State);
        var planPersistenceDetails = plan.GetPersistenceDetails();

        // The persister receives the execution ID and execution type from the plan's details,
        // which keeps this path separate from deployment records.
        await unitOfWorkExecutor.Execute<IExecutionPlanPersister>(async (executionCompleter, ct) =>
                {
                    await executionCompleter.Persist(
                        planPersistenceDetails.ExecutionId,
                        planPersistenceDetails.ExecutionType,
                        planPersistenceDetails.ProjectId,
                        deploymentState,
                        planPersistenceDetails.UniqueAcquiredPackageIds,
                        planPersistenceDetails.UniqueAcquiredGitResourceIds,
                        planPersistenceDetails.ExecutionPlanLogContext,
                        planPersistenceDetails.VariableCollection,
                        ct
                    );
                },
                cancellationToken,
                "PersistPlan");
    }
}
