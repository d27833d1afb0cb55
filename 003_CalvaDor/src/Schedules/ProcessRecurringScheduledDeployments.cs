using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Core.Util;
using Octopus.Diagnostics;
using CalvaDor.Orchestration;
using CalvaDor.Orchestration.ServerTasks.ProcessRecurringScheduledDeployments;
using CalvaDor.Web.Routes.Web;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace CalvaDor.Schedules
{
    /// <summary>
    /// Queues one "RecurringScheduledDeployments" server task per space that has an enabled
    /// scheduled trigger that is due; the task itself runs the deployments.
    /// </summary>
    public class ProcessRecurringScheduledDeployments : IScheduledTask
    {
        public const string LogCorrelationId = "ScheduledTasks_ProcessRecurringScheduledDeployments";
        private readonly IOctopusRelationalStore store;
        private readonly ILogWithContext log;
        private readonly LogContext taskLogContext;
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        readonly ISpaceContextSwitcher spaceContextSwitcher;

        public ProcessRecurringScheduledDeployments(IOctopusRelationalStore store, ILogWithContext log, IBlockingThreadCoordinator blockingThreadCoordinator, ISpaceContextSwitcher spaceContextSwitcher)
        {
            this.store = store;
            this.log = log;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.spaceContextSwitcher = spaceContextSwitcher;
            taskLogContext = new LogContext(LogCorrelationId);
        }

        public void Trigger()
        {
            using (log.WithinBlock(taskLogContext))
            {
                // The busy check uses its own transaction, so the read is finished before the
                // second transaction does the reading and inserting.
                using (var session = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "ProcessRecurringScheduledDeployments.Trigger"))
                {
                    // Looks across every space partition, so a queued, executing or cancelling
                    // task in any space stops the whole run, not only that space.
                    if (session.AsUserWithAllPermissions()
                        .ForSpaceContext(SpacePartitionsDefinition.AllPartitions())
                        .Query<ServerTask>()
                        .Where("Name", UnarySqlOperand.Like, "RecurringScheduledDeployments")
                        .Where("State", ArraySqlOperand.In, new[] { TaskState.Executing.ToString(), TaskState.Queued.ToString(), TaskState.Cancelling.ToString() })
                        .Any()
                    )
                    {
                        log.Verbose("Recurring scheduled deployments are currently being processed by an existing task.");
                        return;
                    }
                }

                using (var session = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "ProcessRecurringScheduledDeployments.Trigger"))
                {
                    var queryExecutor = session.AsUserWithAllPermissions()
                        .ForSpaceContext(SpacePartitionsDefinition.AllPartitions());

                    var scheduledProjectTriggers = GetEnabledTriggers(queryExecutor);

                    // Bail out early if there are no triggers because there is nothing to do.
                    if (scheduledProjectTriggers.None())
                        return;

                    // We are using the processing time from the first task to enqueue. When the tasks are picked up
                    // the task executor will grab the next scheduled run of the trigger to update it. We don't want
                    // to do this here because the server that is scheduling the tasks may not be the one that will
                    // eventually process the trigger. By having the taskExecutor update the trigger it
                    // avoids race conditions where we might update the trigger more than once if multiple servers
                    // were scheduling tasks from deciding the same thing at the same time.
                    // Note: Also, the task might not run right away if a different task for the same space is running,
                    // which might throw time out for when we would want to start them if we chose the next scheduled run here.
                    var processingDate = DateTime.UtcNow;
                    // A trigger is due once its next scheduled run is at or before the processing
                    // time; a trigger whose filter is not a ScheduleTriggerFilter never counts as
                    // due.
                    scheduledProjectTriggers = scheduledProjectTriggers.Where(t => IsScheduledToRun(t, processingDate)).ToList();

                    if (scheduledProjectTriggers.None())
                        return;

                    log.Verbose($"Processing scheduled deployments...");

                    // Distinct space ids give one task per space, however many triggers in that
                    // space are due.
                    var spaceIds = scheduledProjectTriggers
                        .Select(trigger => trigger.SpaceId)
                        .Distinct()
                        .ToList();

                    // A space id with no matching Space row gets no task, so its due triggers wait
                    // for a later run.
                    foreach (var space in session.TableQuery<Space>()
                                 .Where($"[Id] IN @spaceIds")
                                 .Parameter("spaceIds", spaceIds)
                                 .ToList())
                    {
                        var spaceQueryExecutor = session.ForSpace(space);

                        spaceContextSwitcher.PerformInSpaceContext(
                            space.Id,
                            (TaskRoutes taskRoutes) =>
                            {
                                var spaceTask = new ServerTask(
                                    space.Id,
                                    "RecurringScheduledDeployments",
                                    "Process recurring scheduled deployments",
                                    DateTimeOffset.UtcNow);

                                // Task arguments to store which set of deployments to process
                                spaceTask.SetArguments(new ProcessRecurringScheduledDeploymentsTaskArguments
                                {
                                    ProcessingDate = processingDate
                                });

                                // The shared concurrency tag stops these tasks from running side
                                // by side.
                                spaceTask.ConcurrencyTag = "RecurringScheduledDeployments";
                                spaceQueryExecutor.Insert(spaceTask);

                                var taskUrl = UrlTemplate.Resolve(taskRoutes.Show, new { id = spaceTask.Id }); 
                                // The message lists every due trigger across all spaces, not only
                                // those in this space.
                                log.Info($"The follow scheduled {(scheduledProjectTriggers.Count > 1 ? "deployments require" : "deployment requires")} processing: {string.Join(", ", scheduledProjectTriggers.Select(t => t.Name))}. This work has been added to the Octopus task queue to complete. [View task]({taskUrl})");
                            }
                        );
                    }

                    // Commit comes before the pulse, so the task queue only wakes once the new
                    // tasks are stored.
                    session.Commit();
                    blockingThreadCoordinator.Pulse("ServerTaskQueue");
                }
            }
        }

        IReadOnlyCollection<ProjectTrigger> GetEnabledTriggers(IQueryExecutor queryExecutor)
        {
            var triggers = queryExecutor.Query<ProjectTrigger>()
                .Where("[IsDisabled] = 0 AND [TriggerType] = @triggerType")
                .Parameter("triggerType", TriggerTypes.Scheduled)
                .ToList();
            return triggers;
        }

        /// <summary>
        /// Public and free of state, so it can be called with any processing time.
        /// </summary>
        public bool IsScheduledToRun(ProjectTrigger projectTrigger, DateTime processingTime)
        {
            if (projectTrigger.Filter is ScheduleTriggerFilter filter)
                return filter.NextScheduledRun <= processingTime;

            return false;
        }
    }
}
