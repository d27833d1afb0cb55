/*
 * Reacts to a server task finishing by success, failure or cancellation, and sends all three
 * events down one shared path. That path loads the task and drops the event if the task is missing
 * or has no space. Otherwise it resolves EphemeralEnvironmentRunbookCompleteService inside the
 * task's space context and hands it the loaded task.
 */
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.EphemeralEnvironments.Rules.WhenAServerTaskCompletes;

[Endpoint("MessageBusEndpoint")]
public class UpdateEphemeralEnvironment(
    ISpaceContextSwitcher spaceContextSwitcher,
    IReadOnlyDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskStore) :
    IEventuallyHandleEvent<ServerTaskSucceededEvent>,
    IEventuallyHandleEvent<ServerTaskFailedEvent>,
    IEventuallyHandleEvent<ServerTaskCancelledEvent>
{
    public async Task Handle(ServerTaskSucceededEvent e, CancellationToken cancellationToken)
    {
        await HandleServerTaskEvent(e.TaskId, cancellationToken);
    }

    public async Task Handle(ServerTaskFailedEvent e, CancellationToken cancellationToken)
    {
        await HandleServerTaskEvent(e.TaskId, cancellationToken);
    }

    public async Task Handle(ServerTaskCancelledEvent e, CancellationToken cancellationToken)
    {
        await HandleServerTaskEvent(e.TaskId, cancellationToken);
    }

    private async Task HandleServerTaskEvent(CalvaDor.MessageContracts.Features.ServerTasks.ServerTaskId serverTaskId, CancellationToken cancellationToken)
    {
        var serverTask = await serverTaskStore.GetOrNullAsync(serverTaskId.Value, cancellationToken);
        // The null-conditional covers both a task that was not found and a task without a SpaceId.
        // Either way the event is ignored silently.
        if (serverTask?.SpaceId == null)
        {
            return;
        }

        // The completion service comes from the space context switcher rather than the
        // constructor, so it is resolved for the task's own space.
        await spaceContextSwitcher.PerformInSpaceContext<EphemeralEnvironmentRunbookCompleteService>(serverTask.SpaceId,
            async (ephemeralEnvironmentRunbookCompleteService, ct) => await ephemeralEnvironmentRunbookCompleteService.TaskCompleted(serverTask, ct), cancellationToken);
    }
}
