/*
 * Assembles the detail view of a server task: the task resource, links to its API and web pages,
 * an estimated time remaining while it runs, the physical log size, and the activity logs with an
 * overall progress percentage. The task resource comes from the creator the caller passes in, and
 * both the log size and the activity logs are looked up by the task's correlation id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.ServerTasks;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.Time;

namespace Octopus.Core.Features.ServerTasks
{
    public class TaskDetailsReader : ITaskDetailsReader
    {
        readonly IServerLogLookup serverLogLookup;
        private readonly IFileBasedServerLog fileBasedServerLog;
        readonly IClock clock;

        public TaskDetailsReader(
            IServerLogLookup serverLogLookup,
            IFileBasedServerLog fileBasedServerLog,
            IClock clock)
        {
            this.serverLogLookup = serverLogLookup;
            this.fileBasedServerLog = fileBasedServerLog;
            this.clock = clock;
        }
        public async Task<TaskDetailsResource> Read(ServerTask task, ICreateTaskResourceFromServerTask taskResourceCreatorFromServerTask, ActivityLogOptions options, CancellationToken cancellationToken)
        {
            // Route arguments are matched case-insensitively; verbose and tail are added only when
            // the options set them, so the Self link carries just the options the caller chose.
            var args = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "id", task.Id }
            };

            if (options.IncludeVerbose.HasValue)
                args.Add("verbose", options.IncludeVerbose.Value);
            if (options.MaxEntriesPerNode.HasValue)
                args.Add("tail", options.MaxEntriesPerNode.Value);

            var apiTaskRoutes = Routes.Route.Api.ForMixed().Tasks;
            var resource = new TaskDetailsResource
            {
                Task = await taskResourceCreatorFromServerTask.Create(task, cancellationToken),
                Progress = new TaskProgress(),
                Links = LinkCollection.Self(UrlTemplate.Resolve(apiTaskRoutes.Details, args))
                    .Add("Task", UrlTemplate.Resolve(apiTaskRoutes.Get, new { id = task.Id }))
                    .Add("Web", UrlTemplate.Resolve((Routes.Route.Web.ForMixed(task.SpaceId)).Tasks.Show, new { id = task.Id }))
                    .Add("Raw", UrlTemplate.Resolve(apiTaskRoutes.Raw, new { id = task.Id }))
            };
            // Completion is judged from the mapped resource state; for a completed task
            // EstimatedTimeRemaining stays unset, and it is also null when the estimator returns
            // no value.
            if (!Octopus.Core.Extensions.TaskStateExtensions.IsCompleted(resource.Task.State))
            {
                var estimatedTimeRemaining = TaskRemainingTimeEstimator.EstimateTimeRemaining(task, clock.GetUtcTime());
                var estimatedTimeRemainingString = estimatedTimeRemaining.HasValue
                    ? TaskRemainingTimeEstimator.FormatTimeRemaining(estimatedTimeRemaining.Value)
                    : null;
                resource.Progress.EstimatedTimeRemaining = estimatedTimeRemainingString;
            }

            resource.PhysicalLogSize = fileBasedServerLog.GetLogSize(task.GetCorrelationId());
            resource.ActivityLogs = serverLogLookup.GetLogs(task.GetCorrelationId(), task.State, options).ToList();
            if (resource.ActivityLogs.Any())
            {
                // The overall percentage is the plain mean over the log entries, e.g. entries at
                // 100, 50 and 0 give 150 / 3 = 50; the Any check keeps an empty list from dividing
                // by zero and leaves the default progress.
                resource.Progress.ProgressPercentage = resource.ActivityLogs.Sum(x => x.ProgressPercentage) / resource.ActivityLogs.Count;
            }

            return resource;
        }
    }
}
