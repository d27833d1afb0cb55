/*
 * A scheduled job for the license usage limit check, where GetNextRunTime supplies the next run
 * time and Trigger does the work. Trigger hands the whole check to LicenseUsageLimitEventRaiser
 * and afterwards releases the file-based log writer kept under this job's correlation id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.Logging;

namespace CalvaDor.ScheduledJobs.Jobs.LimitWarning
{
    public class RaiseLimitEventsJob : IOnePerClusterJob
    {
        readonly LicenseUsageLimitEventRaiser licenseUsageLimitEventRaiser;
        readonly INextRunTimeCalculator nextRunTimeCalculator;
        readonly IFileBasedWriterLock fileBasedWriterLock;
        /// <summary>
        /// Identifies this job's log writer, which Trigger disposes of when it finishes.
        /// </summary>
        private static readonly CorrelationId LogCorrelationId = "ScheduledTasks_LimitCheck".ToCorrelationId();

        public RaiseLimitEventsJob(
            LicenseUsageLimitEventRaiser licenseUsageLimitEventRaiser,
            INextRunTimeCalculator nextRunTimeCalculator,
            IFileBasedWriterLock fileBasedWriterLock)
        {
            this.licenseUsageLimitEventRaiser = licenseUsageLimitEventRaiser;
            this.nextRunTimeCalculator = nextRunTimeCalculator;
            this.fileBasedWriterLock = fileBasedWriterLock;
        }

        public DateTimeOffset GetNextRunTime()
        {
            // Combines the cron expression with this job's fixed offset taken from
            // NextRunTimeCalculator.Offset.
            return nextRunTimeCalculator.GetNextBasedOnCronWithConstantRandomMinutes("*/4 * * *", NextRunTimeCalculator.Offset.RaiseLimitEventsJob);
        }

        public async Task Trigger(CancellationToken cancellationToken)
        {
            try
            {
                await licenseUsageLimitEventRaiser.RaiseLimitEvents(cancellationToken);
            }
            finally
            {
                // This is in finally so the writer is released even when the check throws or is
                // cancelled.
                fileBasedWriterLock.DisposeExistingWriter(LogCorrelationId);
            }
        }
    }
}
