/*
 * Wraps another IJobRunner and records each job run's name, success flag and wall-clock duration
 * with performance telemetry, passing the inner result back unchanged.
 */
using System.Diagnostics;
using Octopus.Core.Features.Telemetry.Performance;

namespace Octopus.Core.Features.ScheduledJobs.Scheduling
{
    public class JobRunnerTelemetryDecorator : IJobRunner
    {
        readonly IPerformanceTelemetry performanceTelemetry;
        readonly IJobRunner inner;

        public JobRunnerTelemetryDecorator(
            IJobRunner inner,
            IPerformanceTelemetry performanceTelemetry)
        {
            this.performanceTelemetry = performanceTelemetry;
            this.inner = inner;
        }

        public async Task<JobRunResult> Run(JobDefinition definition, CancellationToken cancellationToken)
        {
            var startTimestamp = Stopwatch.GetTimestamp();
            var result = await inner.Run(definition, cancellationToken);
            var elapsed = Stopwatch.GetElapsedTime(startTimestamp);

            // Duration is truncated to whole milliseconds; if the inner runner throws, nothing is
            // recorded and the exception propagates.
            performanceTelemetry.RecordBackgroundJob(definition.Name, result.JobRanSuccessfully, (long)elapsed.TotalMilliseconds);

            return result;
        }
    }
}
