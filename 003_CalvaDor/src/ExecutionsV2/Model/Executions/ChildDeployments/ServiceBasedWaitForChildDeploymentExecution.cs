/*
 * Waits for a child deployment's server task to finish by polling the database every two seconds,
 * rather than by reacting to incoming messages. StartInternal checks the release metadata and then
 * hands a small State record to PollTaskUntilComplete, which reloads the child task and its
 * pending interruptions inside a fresh unit of work on each pass. When the child is active and has
 * pending interruptions, a linked interruption is raised on the parent task and
 * PollUntilChildInterruptionCompleted blocks until it resolves. Once the child reaches Failed,
 * Canceled, TimedOut or Success, the state is turned into a completed event and passed to the
 * inherited completion handling.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsCompleted;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsInterrupted;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Interruptions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Time;

namespace CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments;

public class ServiceBasedWaitForChildDeploymentExecution : BaseWaitForChildDeploymentExecution
{
    readonly ISleep sleep;
    readonly IChildDeploymentCompletedEventService childDeploymentCompletedEventService;
    readonly ILinkedInterruptionForChildDeploymentService linkedInterruptionForChildDeploymentService;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    /// <summary>
    /// Shared by both polling loops: the wait between task state checks and the wait between
    /// interruption checks.
    /// </summary>
    static readonly TimeSpan PollingInterval = TimeSpan.FromSeconds(2);

    public ServiceBasedWaitForChildDeploymentExecution(
        ISleep sleep,
        IChildDeploymentCompletedEventService childDeploymentCompletedEventService,
        ILinkedInterruptionForChildDeploymentService linkedInterruptionForChildDeploymentService,
        IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.sleep = sleep;
        this.childDeploymentCompletedEventService = childDeploymentCompletedEventService;
        this.linkedInterruptionForChildDeploymentService = linkedInterruptionForChildDeploymentService;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    protected override async Task<ExecutionOutcome> StartInternal(
        DeployReleaseActionHandlerExecutionProps props,
        IExecutionCancellation executionCancellation)
    {
        // When the release is not meant to be awaited, the step completes at once without reading
        // the child task at all.
        if (!props.ReleaseMetadata.ShouldWait)
        {
            return ExecutionOutcome.Complete();
        }

        var deploymentId = props.ReleaseMetadata.DeploymentId;
        if (deploymentId == null)
        {
            return ExecutionOutcome.Failed(
                KnownExecutionError.CreateGeneralError("Deployment ID is required for polling child deployments."));
        }

        var childServerTaskId = props.ReleaseMetadata.ChildServerTaskId;
        if (childServerTaskId == null)
        {
            return ExecutionOutcome.Failed(
                KnownExecutionError.CreateGeneralError(
                    "Child server task ID is required for polling child deployments."));
        }

        // Both IDs are known to be non-null past this point, so later code can read them from the
        // record without checking again.
        var state = new State(deploymentId, childServerTaskId);
        var deploymentCompletedEvent =
            await PollTaskUntilComplete(props, state, executionCancellation);

        // Completion is reported as Complete whichever terminal state the child ended in; the
        // child's outcome travels only inside the event given to the base class.
        OnDeploymentCompleted(props, deploymentCompletedEvent);
        return ExecutionOutcome.Complete();
    }

    protected override async Task<ExecutionOutcome> HandleInternal(DeployReleaseActionHandlerExecutionProps props,
        NServiceBus.IMessage message, IExecutionCancellation executionCancellation)
    {
        // Awaiting a completed task keeps the method async, so the exception surfaces through the
        // returned task rather than being thrown synchronously.
        await Task.CompletedTask;
        throw new InvalidOperationException(
            "This method should not be called for service-based wait for child deployment execution.");
    }

    /// <summary>
    /// Returns only once the child task reaches a terminal state, blocking along the way on any
    /// child interruption. Cancellation comes only through the operation token passed to the
    /// queries and the sleep.
    /// </summary>
    private async Task<IChildDeploymentCompletedServiceBusEvent> PollTaskUntilComplete(
        DeployReleaseActionHandlerExecutionProps props,
        State state,
        IExecutionCancellation executionCancellation)
    {
        var cancellationToken = executionCancellation.OperationCancellationToken;
        var childServerTaskId = state.ChildServerTaskId;

        // The loop exits only by returning a service result, so a null here can come only from the
        // event service.
        var deploymentCompletedEvent = await PollForCompletedEvent();
        if (deploymentCompletedEvent == null)
        {
            throw new InvalidOperationException("Child deployment completed event should not be null.");
        }

        return deploymentCompletedEvent;

        async Task<IChildDeploymentCompletedServiceBusEvent> PollForCompletedEvent()
        {
            while (true)
            {
                // Note: We want to query the server task state that's in the database at the time of checking so wrapping in a uow
                var (serverTask, hasPendingInterruptions) = await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
                {
                    // The task and its pending interruptions are read in the same unit of work, so
                    // both reflect the database at one check.
                    var taskId = childServerTaskId.Value;
                    var serverTask = await queryExecutor.LoadRequiredAsync<ServerTask>(taskId, ct);
                    var hasPendingInterruptions = await
                        InterruptionsForServerTaskHelper.DoesServerTaskHavePendingInterruptions(queryExecutor, taskId, ct);
                    return (serverTask, hasPendingInterruptions);
                }, cancellationToken, nameof(PollTaskUntilComplete));

                // If we found a pending interruption to the child task while we're watching it, then
                // create an interruption on the parent task linked to that child interruption.
                if (hasPendingInterruptions && serverTask.State.IsActive())
                {
                    // The interruption is raised under the parent's IDs but carries the child task
                    // and deployment IDs, so the parent interruption can point back at the child.
                    var childDeploymentInterruptedEvent = new ChildDeploymentInterruptedServiceBusEvent(props.ExternalId,
                        props.ServerTaskId, childServerTaskId, props.SpaceId, state.ChildDeploymentId, []);
                    // The base class turns the interrupted event into the command that creates the
                    // parent-side interruption.
                    var createLinkedInterruptionForChildDeploymentCommand =
                        OnDeploymentInterrupted(props, childDeploymentInterruptedEvent);

                    var linkedInterruptionForChildDeploymentCreatedEvent =
                        await linkedInterruptionForChildDeploymentService
                            .CreateInterruption(createLinkedInterruptionForChildDeploymentCommand, cancellationToken);

                    // Runs before the blocking wait, so the base class learns of the new
                    // interruption before polling starts.
                    OnLinkedInterruptionForChildDeploymentCreated(props, linkedInterruptionForChildDeploymentCreatedEvent);

                    // Polls and blocks until the child interruption completes
                    await PollUntilChildInterruptionCompleted(
                        linkedInterruptionForChildDeploymentCreatedEvent.InterruptionId.Value, childServerTaskId.Value,
                        props.TaskLogForActionAndTarget, cancellationToken);
                }

                // This isn't ideal because we are short-circuiting the task state machine, and assuming that
                // the state ultimately dictates the outcome. At the moment the State enum isn't granular enough
                // to cover all outcomes we support so we'll have to incrementally improve it.
                switch (serverTask.State)
                {
                    // Each terminal state is wrapped in its matching domain event, and the service
                    // builds the completed event from it.
                    case ServerTaskState.Failed:
                        return await childDeploymentCompletedEventService.CreateChildDeploymentFailedEvent(
                            new ServerTaskFailedDomainEvent(serverTask), cancellationToken);
                    case ServerTaskState.Canceled:
                        return await childDeploymentCompletedEventService.
                            CreateChildDeploymentCancelledEvent(new ServerTaskCancelledDomainEvent(serverTask),
                                cancellationToken);
                    case ServerTaskState.TimedOut:
                        return await childDeploymentCompletedEventService.
                            CreateChildDeploymentTimedOutEvent(new ServerTaskTimedOutDomainEvent(serverTask),
                                cancellationToken);
                    case ServerTaskState.Success:
                        return await childDeploymentCompletedEventService.
                            CreateChildDeploymentSucceededEvent(new ServerTaskSucceededDomainEvent(serverTask),
                                cancellationToken);
                    // Any other state, such as queued or executing, waits one interval and then
                    // reloads the task on the next pass.
                    default:
                        await sleep.ForAsync(PollingInterval, cancellationToken);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Returns when the parent's interruption and any child interruption linked to it are no longer
    /// pending, or when the child task is cancelled or cancelling.
    /// </summary>
    async Task PollUntilChildInterruptionCompleted(string interruptionId,
        string childTaskId,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        // Counts polls so that a progress line is logged only now and then. At two seconds per
        // poll, 30 polls log about once a minute.
        var pollCount = 0;
        while (true)
        {
            pollCount++;
            await sleep.ForAsync(PollingInterval, cancellationToken);
            // Checked after the sleep so that a cancellation requested during the wait stops the
            // loop before another query runs.
            cancellationToken.ThrowIfCancellationRequested();

            var isComplete = await unitOfWorkExecutor.Execute(async (IReadOnlyDocumentStore<Interruption, string> interruptionDocumentStore,
                    IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore,
                    CancellationToken ct) =>
                {
                    if (pollCount >= 30)
                    {
                        taskLog.Verbose(
                            $"Polling until the pending interruption on child task [{childTaskId}](~/app#/tasks/{childTaskId}) is resolved.");
                        // Resetting the counter works because the lambda captures pollCount, so
                        // the next message comes 30 polls later.
                        pollCount = 0;
                    }

                    var interruption = await interruptionDocumentStore.GetAsync(interruptionId, ct);
                    // While the parent-side interruption is still pending, nothing else is read;
                    // the loop sleeps and checks again.
                    if (interruption.IsPending)
                    {
                        return false;
                    }

                    var childTaskState = (await serverTaskDocumentStore.GetAsync(childTaskId, ct)).State;
                    // A cancelled child will never resolve its interruption, so waiting ends here
                    // and the outer loop then sees the child's state on its next reload.
                    if (childTaskState is ServerTaskState.Canceled or ServerTaskState.Cancelling)
                    {
                        taskLog.Warn("Child task was cancelled");
                        return true;
                    }

                    // An interruption with no link needs only its own resolution.
                    if (!interruption.IsLinkedToOtherInterruption) return true;

                    // Generally speaking a linked interruption is created 1:1 with the source interruption,
                    // so we should just need to find the interruption that links to the source interruption
                    var linkedInterruption = (await interruptionDocumentStore.Query()
                        .Where(x => x.TaskId == childTaskId)
                        .ToListAsync(ct))
                        .FirstOrDefault(x => x.LinkedInterruptionIds.Contains(interruptionId));

                    // If there isn't a linked interruption (which shouldn't happen), assume we are done
                    if (linkedInterruption == null) return true;

                    // Called on every poll while the linked interruption exists, so its guidance
                    // is written to the parent's task log each time.
                    linkedInterruption.GetGuidance(taskLog);

                    // Done only when the child's own interruption has also been resolved;
                    // otherwise the loop keeps polling.
                    return !linkedInterruption.IsPending;
                },
                cancellationToken,
                nameof(PollUntilChildInterruptionCompleted));

            if (isComplete)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Carries the validated, non-null child IDs from StartInternal into the polling loop.
    /// </summary>
    record State(DeploymentId ChildDeploymentId, ServerTaskId ChildServerTaskId);
}
