/*
 * Builds the task details response: links to the details, task, web and raw routes, the mapped
 * task, a time estimate, the stored log size and the activity log trees with an averaged progress.
 * Read takes an already loaded task, and the options passed in shape both the Self link and the
 * logs fetched from storage.
 */
using System.Linq;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using CalvaDor.Web.Mapping;
using System.Collections.Generic;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Features.Forms;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class TaskDetailsReader : ITaskDetailsReader
    {
        readonly IServerLogStorage storage;
        readonly ITaskRemainingTimeEstimator remainingTimeEstimator;
        readonly TaskRoutes apiTaskRoutes;
        readonly Routes.Web.TaskRoutes webTaskRoutes;

        public TaskDetailsReader(IServerLogStorage storage, ITaskRemainingTimeEstimator remainingTimeEstimator, TaskRoutes apiTaskRoutes, Routes.Web.TaskRoutes webTaskRoutes)
        {
            this.storage = storage;
            this.remainingTimeEstimator = remainingTimeEstimator;
            this.apiTaskRoutes = apiTaskRoutes;
            this.webTaskRoutes = webTaskRoutes;
        }

        public TaskDetailsResource Read(ServerTask task, IResourceMapper resourceMapper, ActivityLogOptions options)
        {
            // Ids match in any letter case here, and verbose and tail are added only when the
            // caller set them, so the Self link carries back just the options that were given.
            var templateParameters = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "id", task.Id }
            };
            if (options.IncludeVerbose.HasValue)
                templateParameters.Add("verbose", options.IncludeVerbose.Value);
            if (options.MaxEntriesPerNode.HasValue)
                templateParameters.Add("tail", options.MaxEntriesPerNode.Value);

            var links = Octopus.Data.Model.LinkCollection.Self(
                    UrlTemplate.Resolve(apiTaskRoutes.Details, templateParameters))
                .Add("Task", UrlTemplate.Resolve(apiTaskRoutes.Get, new {id = task.Id}))
                .Add("Web", UrlTemplate.Resolve(webTaskRoutes.Show, new {id = task.Id}))
                .Add("Raw", UrlTemplate.Resolve(apiTaskRoutes.Raw, new {id = task.Id}));

            var result = new TaskDetailsResource
            {
                Task = resourceMapper.ConvertTo<Core.Resources.TaskResource>(task),
                Progress = new TaskProgress(),
                Links = links
            };

            // Only unfinished tasks get an estimate, so EstimatedTimeRemaining keeps its default
            // value once a task has completed.
            if (!result.Task.IsCompleted)
            {
                result.Progress.EstimatedTimeRemaining = remainingTimeEstimator.EstimateTimeRemaining(task);
            }

            result.PhysicalLogSize = storage.GetLogSize(task.Id);

            var activityLogs = storage.GetLogs(task.GetCorrelationId(), task.State, options);
            // When storage returns no logs, the result leaves ActivityLogs unset and
            // ProgressPercentage at its default, and the links, task and log size are still
            // returned.
            if (activityLogs == null)
            {
                return result;
            }

            result.ActivityLogs = activityLogs;

            // The Any check keeps an empty log list from dividing by zero.
            if (result.ActivityLogs.Any())
            {
                // Progress is the plain mean over the log nodes, with each node weighted the same:
                // two nodes at 50 and 100 give 75.
                result.Progress.ProgressPercentage =
                    result.ActivityLogs.Sum(x => x.ProgressPercentage) / result.ActivityLogs.Count();
            }
            return result;
        }
    }
}
