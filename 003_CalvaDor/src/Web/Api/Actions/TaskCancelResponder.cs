/*
 * Cancels a server task by id. An executing task moves to Cancelling and a queued one goes
 * straight to Canceled; a note is appended to its error message, linked interruptions are
 * cancelled and an event is recorded, all committed on the injected transaction. Tasks in any
 * other state are left untouched, yet the cancellation pulse still fires and the task is returned
 * as JSON.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Orchestration;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class TaskCancelResponder : CustomActionWithIdResponder<TaskCancelResponder>
    {
        private static readonly OctopusJsonRegistration<TaskResource> taskRegistration = RegisterReturnedResponse<TaskResource>(Nancy.HttpStatusCode.OK);

        private readonly IOctopusRelationalTransaction transaction;
        private readonly IEventStore eventStore;
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        private readonly SecureTaskInterruptionActions interruptionActions;

        public TaskCancelResponder(IOctopusRelationalTransaction transaction, IEventStore eventStore, IBlockingThreadCoordinator blockingThreadCoordinator, SecureTaskInterruptionActions interruptionActions)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.interruptionActions = interruptionActions;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var task = transaction.LoadRequired<ServerTask>(id);

            if (task.State == TaskState.Executing || task.State == TaskState.Queued)
            {
                // Executing becomes Cancelling rather than Canceled, while Queued becomes Canceled
                // at once.
                task.State = task.State == TaskState.Executing ? TaskState.Cancelling : TaskState.Canceled;
                // Appends to any existing message; when ErrorMessage is null, the result starts
                // with the line break.
                task.ErrorMessage = task.ErrorMessage + "\r\nThe task was canceled by " + OctopusPrincipal.Name + ".";
                transaction.Update(task);

                interruptionActions.CancelLinkedInterruptions(task.Id, transaction);

                eventStore.Store(transaction.AsSystemRunner(),
                                 Event.Build(EventCategory.LifecycleCancelled, task.SpaceId)
                                     .Append("Task ")
                                     .AppendReference(task.DescriptionUnique, task.Id)
                                     .Append(" was canceled")
                                     .Build(),
                                 task);

                // Commit happens only inside the branch, so a task in another state causes no
                // write.
                transaction.Commit();
            }

            // The pulse is sent whether or not the state changed.
            blockingThreadCoordinator.Pulse("ServerTaskCancellation");

            // Returns the task as loaded, or as just updated.
            return taskRegistration.ReturnOctopusJson(this, ResourceMapper.ConvertTo<TaskResource>(task, ResourceMapperMode.Full));
        }
    }
}
