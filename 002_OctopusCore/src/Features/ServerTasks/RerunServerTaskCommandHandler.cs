/*
 * Re-runs a server task by creating a fresh task that copies the original's settings under a newly
 * allocated id. The original is read through a read-only store and must report CanRerun; the copy
 * is added, a Created event links the two tasks, and the task queue coordinator is pulsed before a
 * resource for the new task is returned. The original task itself is never modified.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Serilog;

namespace Octopus.Core.Features.ServerTasks
{
    public class RerunServerTaskCommandHandler : IHandleCommand<RerunServerTaskCommand, RerunServerTaskResponse>
    {
        private readonly IEventStore eventStore;
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        private readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;
        private readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;

        public RerunServerTaskCommandHandler(IEventStore eventStore,
            IBlockingThreadCoordinator blockingThreadCoordinator,
            ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator,
            IDocumentStore<ServerTask, string> serverTaskDocumentStore)
        {
            this.eventStore = eventStore;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
        }

        public async Task<RerunServerTaskResponse> Handle(RerunServerTaskCommand command, CancellationToken cancellationToken)
        {
            var original = await serverTaskDocumentStore.AsReadOnly().GetAsync(command.Id.ToString(), cancellationToken);
            // A task that reports it cannot be re-run stops here with a DomainException, before
            // any id is allocated or anything is written.
            if (!original.CanRerun)
            {
                throw new DomainException("This task cannot be re-run");
            }

            //grab a new id for the task
            var id = await serverTaskDocumentStore.AllocateId(cancellationToken);
            var serverTaskId = id.ToServerTaskId();
            // The copy keeps the original's QueueTime and Weight instead of taking new values;
            // fields not listed here are left to the constructor's defaults.
            var retry = new ServerTask(
                original.SpaceId,
                serverTaskId,
                original.Name,
                original.Description,
                original.QueueTime,
                original.Weight)
            {
                ConcurrencyTag = original.ConcurrencyTag,
                AdditionalDescription = original.AdditionalDescription,
                ProjectId = original.ProjectId,
                EnvironmentId = original.EnvironmentId,
                TenantId = original.TenantId,
                RunbookId = original.RunbookId,
                //this will create a deep copy of the original arguments
                Arguments = Newtonsoft.Json.Linq.JObject.Parse(original.Arguments.ToString())
            };

            await serverTaskDocumentStore.Add(retry, cancellationToken);

            await eventStore.StoreAsync(Event.Build(EventCategory.Created, original.SpaceId)
                .Append("Task ")
                .AppendReference<string>(retry.DescriptionUnique, retry.Id)
                .Append(" was created by re-running task ")
                .AppendReference<string>(original.DescriptionUnique, original.Id)
                .ForModel(retry), cancellationToken);

            // The "ServerTaskQueue" signal is sent only after the new task and its event have been
            // stored.
            blockingThreadCoordinator.Pulse("ServerTaskQueue");
            return new(await taskResourceFromServerTaskCreator.Create(retry, cancellationToken));
        }
    }
}
