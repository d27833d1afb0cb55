/*
 * A scheduled job that, each time it is triggered, hands its cancellation token to the injected
 * health check task cleaner and asks to run again one hour after the clock's current UTC time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Time;

namespace CalvaDor.ScheduledJobs.Jobs.HealthCheck
{
    public class CleanUpAdhocHealthCheckTasksJob : IOnePerClusterJob
    {
        readonly IClock clock;
        private readonly IHealthCheckTaskCleaner cleaner;

        public CleanUpAdhocHealthCheckTasksJob(
            IClock clock,
            IHealthCheckTaskCleaner cleaner) 
        {
            this.clock = clock;
            this.cleaner = cleaner;
        }

        public DateTimeOffset GetNextRunTime()
        {
            // The next run is measured from the moment this is called, so a call at 10:15 UTC
            // yields 11:15 UTC.
            return clock.GetUtcTime().Add(Interval);
        }

        public async Task Trigger(CancellationToken cancellationToken)
        {
            await cleaner.Delete10ChecksOlderThan30Days(cancellationToken);
        }

        static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    }
}
