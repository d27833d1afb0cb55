/*
 * Runs jobs that every node executes for itself, keeping each job's due time only in this node's
 * memory. Each Run pass walks the enabled jobs, runs those whose due time has passed, stores the
 * next run time they report, and returns the earliest due time so the caller knows when to call
 * again.
 */
using Autofac.Features.Metadata;
using Octopus.Time;

namespace Octopus.Core.Features.ScheduledJobs.Scheduling
{
    public class OnEveryNodeJobCoordinator : IOnEveryNodeJobCoordinator
    {
        readonly IJobRunner jobRunner;
        readonly IClock clock;
        /// <summary>
        /// Due times keyed by job name; held only in this instance, so they are lost on restart and
        /// never shared with other nodes.
        /// </summary>
        readonly Dictionary<string, DateTimeOffset> nextRuns = new Dictionary<string, DateTimeOffset>();

        public OnEveryNodeJobCoordinator(IClock clock, IJobRunner jobRunner, IReadOnlyList<Meta<Lazy<IEveryNodeJob>, JobDefinition>> jobs)
        {
            this.jobRunner = jobRunner;
            this.clock = clock;
            this.Jobs = jobs.Select(j => j.Metadata).ToArray();
        }

        public IReadOnlyList<JobDefinition> Jobs { get; }

        /// <returns>When the next task is due to run.</returns>
        public async Task<DateTimeOffset> Run(CancellationToken cancellationToken)
        {
            using var activity = global::Octopus.Diagnostics.OpenTelemetry.ActivitySources.JobScheduler.StartActivity("Jobs: Running every node jobs");

            // A job disabled after it was first seen is skipped here but keeps its entry, which
            // still counts toward the minimum returned at the end.
            foreach (var job in Jobs.Where(j => j.IsEnabled))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                if (nextRuns.TryGetValue(job.Name, out var nextRun))
                {
                    if (clock.GetUtcTime() >= nextRun)
                    {
                        using var jobActivity = global::Octopus.Diagnostics.OpenTelemetry.ActivitySources.JobScheduler.StartActivity("Waiting for $" + job.Name);

                        var result = await jobRunner.Run(job, cancellationToken);

                        // When a job reports no next run time, its old due time stays, so it is
                        // due again on the very next pass.
                        if (result.NextRunTime.HasValue)
                        {
                            nextRuns[job.Name] = result.NextRunTime.Value;
                        }
                    }
                }
                else
                {
                    // A job seen for the first time is not run now but scheduled five minutes
                    // ahead, so no every-node job runs on the first pass.
                    nextRuns[job.Name] = clock.GetUtcTime().AddMinutes(5);
                }
            }

            // Falls back to one minute from now when no due time is stored, for example when no
            // job is enabled.
            return nextRuns.Min(r => (DateTimeOffset?)r.Value) ?? clock.GetUtcTime().AddMinutes(1);
        }
    }
}
