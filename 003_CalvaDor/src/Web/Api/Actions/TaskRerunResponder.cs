/*
 * Re-runs a server task by queuing a copy of it. ExecuteRegistered loads the original through the
 * injected transaction and answers with a bad request when the task does not allow a re-run.
 * Otherwise it inserts a clone, records an event linking the new task to the original, commits,
 * and only then wakes the task queue thread. The response is the new task mapped to a
 * TaskResource.
 */
using System;
using System.Linq;
using Nancy;
using Octopus.Core;
using Octopus.Core.Diagnostics;
using Octopus.Core.Logging;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Data;
using CalvaDor.Orchestration;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Middleware;

namespace CalvaDor.Web.Api.Actions
{
    public class TaskRerunResponder : CustomActionWithIdResponder<TaskRerunResponder>
    {
        readonly IOctopusRelationalTransaction transaction;
        readonly IEventStore eventStore;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        readonly IFullTableCache cache;
        readonly IOctopusQueryExecutor queryExecutor;
        readonly ServerTaskRegistrations serverTaskRegistrations;
        readonly ModelSpacePartitions modelSpacePartitions;

        static readonly OctopusJsonRegistration<TaskResource> taskRegistration = RegisterReturnedResponse<TaskResource>(HttpStatusCode.OK);
        /// <summary>
        /// Returned without writing anything when the original task's CanRerun flag is false.
        /// </summary>
        static readonly BadRequestRegistration cannotRerunRegistration = RegisterBadRequest("This task cannot be re-run.");

        public TaskRerunResponder(
            IOctopusRelationalTransaction transaction,
            IEventStore eventStore,
            IBlockingThreadCoordinator blockingThreadCoordinator,
            IFullTableCache cache,
            IOctopusQueryExecutor queryExecutor,
            ServerTaskRegistrations serverTaskRegistrations,
            ModelSpacePartitions modelSpacePartitions)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.cache = cache;
            this.queryExecutor = queryExecutor;
            this.serverTaskRegistrations = serverTaskRegistrations;
            this.modelSpacePartitions = modelSpacePartitions;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // Load the original task
            var originalTask = transaction.LoadRequired<ServerTask>(id);
            if (!originalTask.CanRerun)
                return cannotRerunRegistration.Response();

            // The clone becomes a separate task with its own Id; the original record is left
            // unchanged, and the event below refers to both.
            var newServerTask = originalTask.Clone(DateTimeOffset.UtcNow);
            // The insert and the event stored next both go through this transaction, so neither is
            // saved unless Commit is reached.
            transaction.Insert(newServerTask);

            // Add an event that the task was reran
            eventStore.Store(
                transaction.AsSystemRunner(),
                Event.Build(EventCategory.ServerTaskQueued, originalTask.SpaceId)
                    .Append("Task ")
                    .AppendReference(newServerTask.DescriptionUnique, newServerTask.Id)
                    .Append(" was created by re-running task ")
                    .AppendReference(originalTask.DescriptionUnique, originalTask.Id)
                    .Build(),
                newServerTask);

            // Committing before the pulse means the queue thread can already see the new task when
            // it wakes.
            transaction.Commit();
            // Wakes the task queue thread so the new task is picked up promptly.
            blockingThreadCoordinator.Pulse(BlockingThread.ServerTaskQueue);
            // The new task, not the original, is returned, mapped in simple mode.
            return taskRegistration.ReturnOctopusJson(this, ResourceMapper.ConvertTo<TaskResource>(newServerTask, ResourceMapperMode.Simple));
        }
    }
}
