/*
 * Prunes old health-check server tasks for one machine policy and reports whether a new health
 * check may be scheduled. In one transaction, PerformCleanup loads every task named Health whose
 * JSON carries the policy's MachinePolicyId, newest queue time first. It deletes finished tasks
 * beyond numberToKeep, resolves a link to the policy's space, and commits. It then returns
 * OutstandingTasksAreStillRunning if any loaded task is Queued or Executing. If the newest task
 * finished under a minute ago, it returns LastTaskFinishedOnlyRecently. Otherwise, including when
 * no tasks exist, it returns Clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence.Indexes;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Web.Routes.Web;
using CalvaDor.Web.Configuration;
using CalvaDor.Web.Infrastructure.Tasks;

namespace CalvaDor.Schedules
{
    public class HealthCheckTaskCleaner : IHealthCheckTaskCleaner
    {
        readonly IOctopusRelationalStore store;
        readonly ILog log;
        readonly IDeleteCommand deleteCommand;
        readonly SpaceRoutes spaceRoutes;
        static readonly TaskState[] RunningStates = { TaskState.Executing, TaskState.Queued };

        public HealthCheckTaskCleaner(IOctopusRelationalStore store, ILog log, IDeleteCommand deleteCommand, SpaceRoutes spaceRoutes)
        {
            this.store = store;
            this.log = log;
            this.deleteCommand = deleteCommand;
            this.spaceRoutes = spaceRoutes;
        }

        /// <summary>
        /// Builds a markdown-style link, [space name](url), by filling the space id into
        /// spaceIdOrSlug of the SpaceRoutes.Get template; it is used only in log messages.
        /// </summary>
        private string ResolveSpaceWebUrl(string spaceId, IOctopusQueryExecutor transaction)
        {
            var space = transaction.Load<Space>(spaceId);
            var url = Core.Util.UrlTemplate.Resolve(spaceRoutes.Get, new { spaceIdOrSlug = spaceId});
            return $"[{space.Name}]({url})";
        }

        public CleanupResult PerformCleanup(MachinePolicy machinePolicy, int numberToKeep)
        {
            using (var session = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "HealthCheckTaskCleaner"))
            {
                var completed = session.Query<ServerTask>()
                    .Where("[Name] = @name")
                        .Parameter("name", "Health")
                    .Where("[JSON] LIKE @machinePolicySearch")
                        .LikeParameter("machinePolicySearch", $@"""MachinePolicyId"":""{machinePolicy.Id}""")
                    .OrderByDescending("QueueTime")
                    .ToList();

                DeleteFinishedTasks(numberToKeep, completed, session);
                var spaceWebUrl = ResolveSpaceWebUrl(machinePolicy.SpaceId, session);
                session.Commit();

                // Checks the list loaded before deletion; every deleted task was finished, so the
                // deletion cannot hide a running one.
                if (HasOutstandingTasks(completed))
                {
                    log.Warn($"Outstanding health checks in the '{spaceWebUrl}' space, for the machine policy '{machinePolicy.Name}', were not completed before the next task was due to be scheduled. If this error persists, check the Tasks tab for any running health check tasks, and cancel them manually.");
                    return CleanupResult.OutstandingTasksAreStillRunning;
                }

                // The list is ordered newest queue time first, so this is the most recent task;
                // running tasks already returned above, so it is a finished one.
                var lastCompleted = completed.FirstOrDefault();
                if (lastCompleted == null)
                    return CleanupResult.Clean;

                if (FinishedRecently(lastCompleted))
                {
                    log.Info($"The last health check in the '{spaceWebUrl}' space, for the machine policy '{machinePolicy.Name}', finished only recently; waiting a little while before running again.");
                    return CleanupResult.LastTaskFinishedOnlyRecently;
                }
                return CleanupResult.Clean;
            }
        }

        void DeleteFinishedTasks(int numberToKeep, IEnumerable<ServerTask> completed, IOctopusRelationalTransaction session)
        {
            // Running tasks are removed before Skip, so numberToKeep counts only finished tasks;
            // e.g. with 7 finished tasks and numberToKeep 5, the two with the oldest queue times
            // are deleted.
            var healthTasksToDelete = completed
                .Where(t => t.State != TaskState.Queued && t.State != TaskState.Executing)
                .Skip(numberToKeep)
                .ToList();

            foreach (var health in healthTasksToDelete)
            {
                deleteCommand.Delete(session, health);
            }
        }

        static bool FinishedRecently(ServerTask lastCompleted)
        {
            // Falls back to QueueTime when CompletedTime is null; e.g. a task completed 40 seconds
            // ago counts as recent, while one completed 90 seconds ago does not.
            return (DateTimeOffset.UtcNow.Subtract(lastCompleted.CompletedTime ?? lastCompleted.QueueTime)) < TimeSpan.FromMinutes(1);
        }

        static bool HasOutstandingTasks(IEnumerable<ServerTask> healthCheckTasks)
        {
            return healthCheckTasks.Any(task => RunningStates.Contains(task.State));
        }
    }
}
