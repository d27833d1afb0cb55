/*
 * Forces a server task into a requested state and records why. The task is loaded with
 * GetWithLockAsync, the contract state is mapped to the model's ServerTaskState, and an audit
 * event is written before the task document is updated. The caller gets back a resource built from
 * the changed task.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ServerTasks
{
    public class ModifyServerTaskStateCommandHandler : IHandleCommand<ModifyServerTaskStateCommand, ModifyServerTaskStateResponse>
    {
        readonly IEventStore eventStore;
        private readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;
        readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;

        public ModifyServerTaskStateCommandHandler(IEventStore eventStore,
            ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator,
            IDocumentStore<ServerTask, string> serverTaskDocumentStore)
        {
            this.eventStore = eventStore;
            this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
        }

        public async Task<ModifyServerTaskStateResponse> Handle(ModifyServerTaskStateCommand command, CancellationToken cancellationToken)
        {
            var task = await serverTaskDocumentStore.GetWithLockAsync(command.Id.Value, cancellationToken);

            var mappedTaskState = command.State.ToServerTaskState();

            // The reason goes both to the task and into the event text, so a state S with reason R
            // reads "Task <link> was set to S: R".
            task.MarkAs(mappedTaskState, command.Reason);
            var e = Event.Build(EventCategory.Modified, task.SpaceId)
                .Append("Task ")
                .AppendReference<string>(task.DescriptionUnique, task.Id)
                .Append($" was set to {command.State}: {command.Reason}")
                .ForModel(task);
            // The event is stored before the update, so if Update fails the audit entry already
            // exists for a change that was not saved.
            await eventStore.StoreAsync(e, cancellationToken);
            await serverTaskDocumentStore.Update(task, cancellationToken);
            // The resource is built from the in-memory task after Update, so it reflects the new
            // state and reason.
            return new(await taskResourceFromServerTaskCreator.Create(task, cancellationToken));
        }
    }
}
