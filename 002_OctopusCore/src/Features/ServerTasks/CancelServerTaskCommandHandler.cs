/*
 * Cancels a server task on request and returns its resource. The task is read under a lock and,
 * only when it is executing or queued, marked canceled with the current principal's name and UTC
 * time. The change is then saved and a TaskCanceled event is stored. A task in any other state
 * comes back unchanged and no event is written. In every case the response resource is then built
 * and the coordinator is pulsed.
 */
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;
using System.Threading;

namespace Octopus.Core.Features.ServerTasks
{
    public class CancelServerTaskCommandHandler : IHandleCommand<CancelServerTaskCommand, CancelServerTaskResponse>
    {
        readonly IEventStore eventStore;
        readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;
        readonly IDocumentStore<ServerTask, string> serverTaskStore;
        readonly IClock clock;
        readonly IOctopusPrincipalInternal octopusPrincipal;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;

        public CancelServerTaskCommandHandler(IEventStore eventStore,
                                    ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator,
                                    IDocumentStore<ServerTask, string> serverTaskStore,
                                    IClock clock,
                                    IOctopusPrincipalInternal octopusPrincipal,
                                    IBlockingThreadCoordinator blockingThreadCoordinator
        )
        {
            this.eventStore = eventStore;
            this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
            this.serverTaskStore = serverTaskStore;
            this.clock = clock;
            this.octopusPrincipal = octopusPrincipal;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
        }

        public async Task<CancelServerTaskResponse> Handle(CancelServerTaskCommand command, CancellationToken cancellationToken)
        {
            // Fetched through the locking read so the state check and the Update below act on the
            // record as locked here.
            var task = await serverTaskStore.GetWithLockAsync(command.Id.Value, cancellationToken);
            // A task in any other state falls through without error, so the caller gets the task's
            // current state back.
            if (task.State == ServerTaskState.Executing || task.State.IsQueued())
            {
                var details = $"The task was canceled by {octopusPrincipal.Name}.";
                task.Cancel(false, clock.GetUtcTime(), details);
                // Saved before the event is stored, so a failed update leaves no TaskCanceled
                // event behind.
                await serverTaskStore.Update(task, cancellationToken);
                var eventBuilder = Event.Build(EventCategory.TaskCanceled, task.SpaceId)
                    .Append("Task ")
                    .AppendReference(task.DescriptionUnique, task.Id)
                    .Append(" was canceled")
                    .ForModel(task);
                await eventStore.StoreAsync(eventBuilder, cancellationToken);
            }
 
            // Built from the in-memory task, which already holds the canceled state when the
            // branch above ran.
            var taskResource = await taskResourceFromServerTaskCreator.Create(task, cancellationToken);
            // Pulsed whether or not the task state changed.
            blockingThreadCoordinator
                .Pulse("ServerTaskCancellation");
            return new CancelServerTaskResponse(taskResource);

        }
    }
}
