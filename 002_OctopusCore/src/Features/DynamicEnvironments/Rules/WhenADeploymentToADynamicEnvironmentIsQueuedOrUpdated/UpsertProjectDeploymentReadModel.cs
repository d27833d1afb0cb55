/*
 * Accepts eight server task lifecycle events, from queued through requeued, and completes each
 * without reading the event or changing any state. Every Handle method awaits an already completed
 * task, so the returned task finishes synchronously and the order in which events arrive makes no
 * difference.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.DynamicEnvironments.Rules.WhenADeploymentToADynamicEnvironmentIsQueuedOrUpdated;

/// <summary>
/// Implements one eventual handler interface per event type, so each event type is routed to its
/// own Handle overload here; dropping an interface takes this class out of that event's handlers.
/// </summary>
[Obsolete(
    "The dynamic environments feature was never released to customers. This handler is left in to ensure that there aren't any issues with existing events that haven't been handled before the removal of the feature.")]
public class UpsertProjectDeploymentReadModel : IEventuallyHandleEvent<ServerTaskQueuedEvent>,
                                                IEventuallyHandleEvent<ServerTaskStartedEvent>,
                                                IEventuallyHandleEvent<ServerTaskSucceededEvent>,
                                                IEventuallyHandleEvent<ServerTaskFailedEvent>,
                                                IEventuallyHandleEvent<ServerTaskCancellingEvent>,
                                                IEventuallyHandleEvent<ServerTaskCancelledEvent>,
                                                IEventuallyHandleEvent<ServerTaskTimedOutEvent>,
                                                IEventuallyHandleEvent<ServerTaskRequeuedEvent>

{
    /// <summary>
    /// The cancellation token is never checked, so even a cancelled token yields a successfully
    /// completed task.
    /// </summary>
    public async Task Handle(ServerTaskQueuedEvent eventMessage, CancellationToken cancellationToken)
    {
        // Awaiting Task.CompletedTask resumes immediately on the same thread, so the async method
        // returns a task that has already finished.
        await Task.CompletedTask;
    }

    public async Task Handle(ServerTaskStartedEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public async Task Handle(ServerTaskSucceededEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public async Task Handle(ServerTaskFailedEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public async Task Handle(ServerTaskCancellingEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public async Task Handle(ServerTaskCancelledEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public async Task Handle(ServerTaskTimedOutEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public async Task Handle(ServerTaskRequeuedEvent eventMessage, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}
