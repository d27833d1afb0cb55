/*
 * Deletes a space, which requires SpaceDelete at action level. Inside one transaction it refuses
 * to delete the last remaining space, the default space, a space whose task queue is not stopped,
 * or a space with executing or cancelling tasks. Otherwise it writes an audit event, inserts a
 * DeletedSpace tombstone, deletes the Space row, queues a delete-space server task and commits.
 * After the commit it wakes the server task queue, clears the web auth cache and raises a
 * space-deleted domain event. The caller gets 202 Accepted with the new task, because the related
 * data is removed later by that task.
 */
using System;
using Nancy;
using Nancy.Responses.Negotiation;
using Octopus.Core.DomainEvents;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Data;
using CalvaDor.Orchestration;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Authentication;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class DeleteSpaceResponder : CustomActionResponder<DeleteSpaceResponder>
    {
        /// <summary>
        /// This is the required id route parameter, read at the start of Execute.
        /// </summary>
        private static readonly ParameterProperty<string> IdParameter = RegisterParameter<string>("id", "ID of the resource", true);

        
        private readonly IOctopusRelationalStore store;
        private readonly IEventStore eventStore;
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        private readonly IDomainEventService domainEventService;
        private readonly IWebAuthCache authCache;


        public DeleteSpaceResponder(IOctopusRelationalStore store,
            IEventStore eventStore,
            IBlockingThreadCoordinator blockingThreadCoordinator,
            IDomainEventService domainEventService,
            IWebAuthCache authCache)
        {
            this.store = store;
            this.eventStore = eventStore;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.domainEventService = domainEventService;
            this.authCache = authCache;
        }

        protected override Permission ActionLevelPermission => Permission.SpaceDelete;

        protected override Response Execute()
        {
            var id = IdParameter.GetValue(this);

            // Need to return an error if no ID provided, 
            // otherwise NancyFx returns routes that do not exist
            if (string.IsNullOrWhiteSpace(id))
            {
                return ErrorResponse.BadRequest("No ID was provided.");
            }

            ServerTask task;
            using (var uowr = store.BeginTransaction())
            {
                var resource = uowr.LoadRequired<Space>(id);
                
                // A count of exactly 1 means the space being deleted is the only one left; the
                // query runs with all permissions rather than the caller's.
                if (uowr.AsUserWithAllPermissions().Query<Space>().Count() is 1)
                    return ErrorResponse.BadRequest("Cannot delete the last space. There must always be at least one space.");

                if (resource.IsDefault)
                    return ErrorResponse.BadRequest("Cannot delete default space. You need to first change the default space.");

                // Only a space whose task queue has already been stopped can be deleted.
                if (!resource.TaskQueueStopped)
                    return ErrorResponse.BadRequest("Cannot delete a space with an active task queue.");

                // Only Executing or Cancelling tasks inside this space's partition block deletion;
                // queued or finished tasks do not.
                var runningTaskStates = new[] { TaskState.Executing, TaskState.Cancelling };
                if (uowr.AsUserWithAllPermissions().ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(resource.Id)).Query<ServerTask>().Where(t => runningTaskStates.Contains(t.State)).Count() > 0)
                    return ErrorResponse.BadRequest("Cannot delete a space which contains running tasks. Wait for the tasks to complete or cancel them.");

                // The audit event is built with no space id and stored through the system context,
                // so it is not tied to the space being removed.
                eventStore.Store( 
                    uowr.ForSystemContext().AsSystemRunner(),
                    Event.Build(EventCategory.AuditOnly)
                    .Append(resource.GetType().DisplayName())
                    .Append(" ")
                    .AppendReference(resource.Name, resource.Id)
                    .Append(" was deleted. Excluding audit events."));

                // The tombstone is built from the space before its row is deleted below.
                var tombstone = DeletedSpace.CreateFromSpace(resource);
                uowr.AsSystemRunner().Insert(tombstone);

                // space deletion is done in a background task and this delete is only an indicator so we can later find it and delete
                // the related data.
                uowr.AsUserWithAllPermissions().Delete(resource);

                // The delete-space task is inserted in the same transaction, so it exists only if
                // the deletion commits.
                task = ServerTask.CreateDeleteSpaceTask();
                uowr.AsUserWithAllPermissions().Insert(task);

                uowr.Commit();

                // Both calls run after Commit, so the woken task queue can already see the
                // committed delete task.
                blockingThreadCoordinator.Pulse("ServerTaskQueue");
                
                authCache.InvalidateAll();
            }
            
            // The domain event is raised after the transaction block has ended.
            domainEventService.RaiseSpaceDeletedEvent(id);

            // The queued task, not the space, is mapped and returned with 202 Accepted.
            var taskResource = ResourceMapper.ConvertTo<TaskResource>(task, ResourceMapperMode.Write);

            return Response.AsOctopusJson(taskResource).WithStatusCode(HttpStatusCode.Accepted);
        }
    }
}
