/*
 * Lists, one page at a time, the tasks that a queued task waits behind. The task id comes from the
 * route parameter, skip defaults to 0 and take to the configured page size, and the task is loaded
 * in the injected transaction. A queued task gets executing and cancelling tasks plus those queued
 * no later than it, none with pending interruptions, in order of queue time. A task in any other
 * state gets an empty page with a count of zero. The response holds Self, Template and paging
 * links.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.Core.Resources;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class TaskQueuedBehindResponder : CustomQueryResponder<TaskQueuedBehindResponder>
    {
        static readonly ParameterProperty<string> idParameter = RegisterParameter<string>("id", "ID of the task", true);

        private readonly IRelationalTransaction transaction;
        private readonly RouteProvider routeProvider;

        public TaskQueuedBehindResponder(IRelationalTransaction transaction, RouteProvider routeProvider)
        {
            this.transaction = transaction;
            this.routeProvider = routeProvider;
        }

        protected override Permission ActionLevelPermission => Permission.Unknown;

        protected override Response Execute()
        {
            var skip = QueryString("skip", 0);
            var take = QueryString("take", Options.ItemsPerPage);
            var taskId = idParameter.GetValue(this);

            // A blank or whitespace id is treated as not found before the store is queried.
            if (string.IsNullOrWhiteSpace(taskId))
                throw new ResourceNotFoundException();

            var task = transaction.LoadRequired<Core.Model.ServerTasks.ServerTask>(taskId);

            int count;
            List<Core.Model.ServerTasks.ServerTask> tasksToReturn;
            // Only a queued task can be waiting behind others, so every other state skips the
            // query.
            if (task.State == TaskState.Queued)
            {
                // The SQL text and the HasPendingInterruptions filter both apply. The <= on queue
                // time also matches tasks queued at the same moment, which is why this task's own
                // id is left out. count receives the total number of matches before paging: skip 0
                // and take 30 with 45 matches returns 30 tasks and a count of 45.
                tasksToReturn = transaction.Query<Core.Model.ServerTasks.ServerTask>()
                    // Bring back all tasks that are (all non terminal) or
                    // (are queued and were queued before this one and didn't require interruption)
                    // and aren't this one
                    .Where($"({nameof(Core.Model.ServerTasks.ServerTask.State)} in ('{TaskState.Executing}','{TaskState.Cancelling}') OR ({nameof(Core.Model.ServerTasks.ServerTask.State)} = '{TaskState.Queued}' AND {nameof(Core.Model.ServerTasks.ServerTask.QueueTime)} <= @queueTime)) AND {nameof(Core.Model.ServerTasks.ServerTask.Id)} != @id")
                    .Where<Core.Model.ServerTasks.ServerTask>(t => t.HasPendingInterruptions == false)
                    .Parameter("queueTime", task.QueueTime)
                    .Parameter("id", task.Id)
                    .OrderBy(nameof(Core.Model.ServerTasks.ServerTask.QueueTime))
                    .ToList(skip, take, out count);
            }
            else
            {
                // An empty result is still wrapped below, so callers get the same collection shape
                // and links.
                count = 0;
                tasksToReturn = new List<Core.Model.ServerTasks.ServerTask>();
            }

            // The Self link fills the template with the id. The Template link resolves with no
            // values and then swaps in the id as text. The lambda builds each page link from its
            // own skip and take.
            var resources = Response.AsOctopusJson(
                this.Collection<TaskResource>(tasksToReturn, take, count,
                    LinkCollectionExtensions.Pagination(
                        LinkCollection.Self(
                                ResolveLink(Options.GetLinkTemplate(routeProvider),
                                    new {id = task.Id}))
                            .Add("Template",
                                ResolveLink(Options.GetLinkTemplate(routeProvider),
                                    null).Replace("{id}", task.Id)),
                        (s, t) =>
                            ResolveLink(Options.GetLinkTemplate(routeProvider), task.Id, s,
                                t), skip, take, count)));

            return resources;
        }
    }
}
