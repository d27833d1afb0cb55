/*
 * Runs every enabled scheduled project trigger whose schedule is due at the task's processing
 * date. Each due trigger gets its own log block and is processed in a separate unit of work. Its
 * LastRun is then written back whether processing succeeded or not. Failures do not stop the loop:
 * their names are collected and reported together once all triggers have been tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Targets.Tasks;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.ProcessRecurringScheduledDeployments
{
    /// <summary>
    /// ProcessingDate is used both to decide which schedules are due and as the LastRun value
    /// written back, so every trigger in one run records the same time.
    /// </summary>
    public class ProcessRecurringScheduledDeploymentsTaskArguments
    {
        public DateTime ProcessingDate { get; set; }
    }

    [TaskController("RecurringScheduledDeployments", typeof(ProcessRecurringScheduledDeploymentsTaskArguments))]
    public class ProcessRecurringScheduledDeploymentsTaskController
        : ITaskController
    {
        readonly ProcessRecurringScheduledDeploymentsTaskArguments arguments;
        readonly ITaskLogFactory taskLogFactory;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly ITaskLog taskLog;
        readonly ILogger logger;

        public ProcessRecurringScheduledDeploymentsTaskController(
            ProcessRecurringScheduledDeploymentsTaskArguments arguments,
            ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ITaskLog taskLog,
            ILogger logger
        )
        {
            this.arguments = arguments;
            this.taskLogFactory = taskLogFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.taskLog = taskLog;
            this.logger = logger;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            var triggers = await GetEnabledScheduledProjectTriggers(cancellationToken);

            if (triggers.None()) return;

            // ToList fixes the set of due triggers once, but the Select after it stays lazy. Each
            // future log block is therefore planned only when the foreach reaches that trigger.
            var triggersToProcess = triggers
                .Where(t => IsScheduledToRun(t, arguments.ProcessingDate))
                .ToList()
                .Select(t => (taskLogFactory.PlanFutureBlock(taskLog, "Processing {0}", t.Name), t));

            var failedTriggers = new List<string>();

            foreach (var (logBlock, trigger) in triggersToProcess)
            {
                // Cancellation returns normally instead of throwing. Failures collected so far go
                // unreported, and unprocessed triggers keep their old LastRun.
                if (cancellationToken.IsCancellationRequested)
                    return;

                try
                {
                    // Each trigger runs in its own unit of work, so one failure does not undo work
                    // already done for earlier triggers.
                    await unitOfWorkExecutor
                        .Execute<IScheduledProjectTriggerProcessor>(async (processor, ct) =>
                                await processor.ProcessProjectTrigger(trigger, logBlock, ct), cancellationToken);
                }
                catch (Exception e)
                {
                    logger.Verbose(e, "An error occurred processing project trigger {TriggerName}", trigger.Name);
                    failedTriggers.Add(trigger.Name);
                }
                finally
                {
                    // This runs on failure too, so a failing trigger is still marked as run for
                    // this processing date.
                    await UpdateTriggerLastRunTime(trigger, arguments.ProcessingDate, logBlock, cancellationToken);
                }

                taskLogFactory.Finish(logBlock);
            }

            // Example: if triggers A and B fail, the message reads "Failed to process scheduled
            // triggers [A,B]".
            if (failedTriggers.Any())
                throw new ActivityFailedException("Failed to process scheduled triggers [" + string.Join(',', failedTriggers) + "]");
        }

        private async Task UpdateTriggerLastRunTime(ProjectTrigger trigger, DateTime processingDate, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            if (trigger.Filter is ScheduleTriggerFilter)
            {
                await unitOfWorkExecutor.Execute<IDocumentStore<ProjectTrigger, string>>(async (projectTriggerStore, ct) =>
                {
                    // The trigger is reloaded rather than saving the copy read at the start. If it
                    // was deleted or its filter is no longer a schedule, nothing is stored.
                    var projectTrigger = await projectTriggerStore.GetOrNullAsync(trigger.Id, cancellationToken);

                    if (projectTrigger?.Filter is ScheduleTriggerFilter scheduleFilter)
                    {
                        scheduleFilter.LastRun = processingDate;
                        await projectTriggerStore.Update(projectTrigger, ct);
                    }
                }, cancellationToken);

                taskLog.Verbose($"Update the last scheduled time for {trigger.Name} to {processingDate}");

                // The in-memory copy is updated as well, so the caller's trigger object reflects
                // the new LastRun.
                var scheduleTriggerFilter = (ScheduleTriggerFilter)trigger.Filter;
                scheduleTriggerFilter.LastRun = processingDate;
            }
        }

        private static bool IsScheduledToRun(ProjectTrigger projectTrigger, DateTime processingDate) =>
            projectTrigger.Filter is ScheduleTriggerFilter scheduleFilter
            && scheduleFilter.IsScheduledToRun(processingDate);

        private async Task<IReadOnlyCollection<ProjectTrigger>> GetEnabledScheduledProjectTriggers(CancellationToken cancellationToken)
        {
            // Only enabled triggers of the Scheduled type are loaded. The schedule check happens
            // afterwards, in memory.
            return await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IReadOnlyCollection<ProjectTrigger>>(
                async (queryExecutor, ct) => (await queryExecutor.Query<ProjectTrigger>().Where(t =>
                        t.IsDisabled == false &&
                        t.TriggerType == TriggerTypes.Scheduled)
                    .ToListAsync(ct)), cancellationToken);
        }
    }
}
