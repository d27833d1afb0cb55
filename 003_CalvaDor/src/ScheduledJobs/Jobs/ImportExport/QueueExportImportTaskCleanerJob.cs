/*
 * A scheduled job that, when triggered, cleans up export and import tasks older than 30 days and
 * then pulses the ServerTaskQueue coordinator. Its next run time comes from a cron expression
 * combined with a constant random minute offset, using the Eleven offset.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Orchestration;

namespace CalvaDor.ScheduledJobs.Jobs.ImportExport
{
    public class QueueExportImportTaskCleanerJob : IOnePerClusterJob
    {
        readonly INextRunTimeCalculator nextRunTimeCalculator;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        readonly IExportImportTaskCleaner cleaner;

        public QueueExportImportTaskCleanerJob(INextRunTimeCalculator nextRunTimeCalculator, 
            IBlockingThreadCoordinator blockingThreadCoordinator, IExportImportTaskCleaner cleaner)
        {
            this.nextRunTimeCalculator = nextRunTimeCalculator;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.cleaner = cleaner;
        }

        public DateTimeOffset GetNextRunTime()
        {
            return nextRunTimeCalculator.GetNextBasedOnCronWithConstantRandomMinutes("3 * * *",
                NextRunTimeCalculator.Offset.Eleven);
        }

        public async Task Trigger(CancellationToken cancellationToken)
        {
            await cleaner.CleanTasksOlderThan(TimeSpan.FromDays(30), cancellationToken);
            // The pulse happens only after the cleanup has finished, and it is skipped if the
            // cleanup throws.
            blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }
    }
}
