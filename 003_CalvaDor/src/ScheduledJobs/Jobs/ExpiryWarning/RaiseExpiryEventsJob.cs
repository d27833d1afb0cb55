/*
 * A job that runs once per cluster on a cron-based schedule and raises expiry events for
 * certificates, API keys and license keys. Each run creates a task log under a fixed correlation
 * id. It then awaits the three raisers one after another, and only the certificate raiser receives
 * the log. Whether the raisers succeed or throw, the file-based writer for that correlation id is
 * disposed at the end.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.Logging;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ScheduledJobs.Jobs.ExpiryWarning
{
    public class RaiseExpiryEventsJob : IOnePerClusterJob
    {
        /// <summary>
        /// The same id names the task log for each run and the writer released in the finally
        /// block, so the two must stay the same value.
        /// </summary>
        static readonly CorrelationId LogCorrelationId = "ScheduledTasks_ExpiryCheck".ToCorrelationId();
        readonly CertificateExpiryEventRaiser certificateExpiryEventRaiser;
        readonly ApiKeyExpiryEventRaiser apiKeyExpiryEventRaiser;
        readonly LicenseKeyExpiryEventRaiser licenseKeyExpiryEventRaiser;
        readonly INextRunTimeCalculator nextRunTimeCalculator;
        readonly ITaskLogFactory taskLogFactory;
        readonly IFileBasedWriterLock fileBasedWriterLock;

        public RaiseExpiryEventsJob(CertificateExpiryEventRaiser certificateExpiryEventRaiser,
            ApiKeyExpiryEventRaiser apiKeyExpiryEventRaiser,
            LicenseKeyExpiryEventRaiser licenseKeyExpiryEventRaiser,
            INextRunTimeCalculator nextRunTimeCalculator, ITaskLogFactory taskLogFactory,
            IFileBasedWriterLock fileBasedWriterLock)
        {
            this.certificateExpiryEventRaiser = certificateExpiryEventRaiser;
            this.apiKeyExpiryEventRaiser = apiKeyExpiryEventRaiser;
            this.licenseKeyExpiryEventRaiser = licenseKeyExpiryEventRaiser;
            this.nextRunTimeCalculator = nextRunTimeCalculator;
            this.taskLogFactory = taskLogFactory;
            this.fileBasedWriterLock = fileBasedWriterLock;
        }
        
        public DateTimeOffset GetNextRunTime()
        {
            // The calculator receives the cron expression along with an offset specific to this
            // job. Both together decide the next run time.
            return nextRunTimeCalculator.GetNextBasedOnCronWithConstantRandomMinutes(
                "*/4 * * *",
                NextRunTimeCalculator.Offset.RaiseExpiryEventsJob);
        }

        /// <summary>
        /// Raises the events for all of the expiring API Keys, License Keys AND Certificates on the CalvaDor.
        /// </summary>
        public async Task Trigger(CancellationToken cancellationToken)
        {
            var taskLog = taskLogFactory.Create(LogCorrelationId);

            try
            {
                // The raisers run in sequence. If one throws, the raisers after it are skipped for
                // this run and the exception reaches the caller after the finally block runs.
                await certificateExpiryEventRaiser.RaiseExpiryEvents(taskLog, cancellationToken);
                await apiKeyExpiryEventRaiser.RaiseExpiryEvents(cancellationToken);
                await licenseKeyExpiryEventRaiser.RaiseExpiryEvents(cancellationToken);
                
            }
            finally
            {
                // This runs even when a raiser throws or the token is cancelled, so the writer
                // tied to this correlation id is released after every run.
                fileBasedWriterLock.DisposeExistingWriter(LogCorrelationId);
            }
        }
    }
}
