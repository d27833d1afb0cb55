/*
 * Runs jobs that only one node of the cluster should execute at a time, keeping their due times in
 * the shared ScheduleConfiguration record. A pass first tries to take the cluster-wide mutex named
 * Scheduler; without it the node backs off for a minute and touches nothing. With it, the stored
 * due times are loaded, entries for job names no longer registered are dropped, due jobs are run,
 * and the updated map is written back even if running threw. The earliest due time among enabled
 * jobs is returned to the caller.
 */
using System.Text.Json;
using Autofac.Features.Metadata;
using Octopus.Core.Model.Schedules;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Threading;
using Octopus.Time;

namespace Octopus.Core.Features.ScheduledJobs.Scheduling
{
    public class OnePerClusterJobCoordinator : IOnePerClusterJobCoordinator
    {
        readonly IJobRunner jobRunner;
        readonly INonThrottledClusterWideMutex nonThrottledClusterWideMutex;
        readonly IClock clock;
        readonly IRawRelationalStore rawStore;

        public OnePerClusterJobCoordinator(IClock clock,
            IRawRelationalStore rawStore,
            IJobRunner jobRunner,
            INonThrottledClusterWideMutex nonThrottledClusterWideMutex,
            IReadOnlyList<Meta<Lazy<IOnePerClusterJob>, JobDefinition>> jobs)
        {
            this.jobRunner = jobRunner;
            this.nonThrottledClusterWideMutex = nonThrottledClusterWideMutex;
            this.clock = clock;
            this.rawStore = rawStore;
            // ToDictionary throws if two job definitions share a name, so job names must be
            // unique.
            Jobs = jobs.Select(j => j.Metadata).ToDictionary(m => m.Name, m => m);
        }

        public Dictionary<string, JobDefinition> Jobs { get; }

        public async Task<DateTimeOffset> Run(CancellationToken cancellationToken)
        {
            using var activity = global::Octopus.Diagnostics.OpenTelemetry.ActivitySources.JobScheduler.StartActivity("Jobs: Running one per cluster jobs");

            // The using declaration keeps the mutex held until Run returns, which is after the due
            // times have been saved.
            using var mutex = await nonThrottledClusterWideMutex.TryAcquire("Scheduler", cancellationToken);
            if (mutex == null)
            {
                // When the mutex is not acquired, this node checks again in one minute without
                // reading or writing the stored due times.
                return clock.GetUtcTime().AddMinutes(1);
            }

            var nextRuns = await GetNextRuns(cancellationToken);
            try
            {
                // This must run before the Min at the end, which indexes Jobs by every remaining
                // key and would throw for a name that is no longer registered.
                RemoveNextRunsWithoutJobs(nextRuns);
                await RunDueJobs(nextRuns, cancellationToken);
            }
            finally
            {
                // Saving in finally keeps the due times of jobs that already ran, even when a
                // later step throws or the pass is cancelled.
                await UpdateLastRuns(nextRuns, cancellationToken);
            }

            var next = nextRuns.Where(r => Jobs[r.Key].IsEnabled).Min(r => (DateTimeOffset?)r.Value);
            return next ?? clock.GetUtcTime().AddMinutes(1);
        }

        private void RemoveNextRunsWithoutJobs(Dictionary<string, DateTimeOffset> nextRuns)
        {
            foreach (var key in nextRuns.Keys.ToArray())
            {
                //this can happen after a version upgrade where jobs have been renamed
                if (!Jobs.ContainsKey(key))
                {
                    nextRuns.Remove(key);
                }
            }
        }

        private async Task RunDueJobs(Dictionary<string, DateTimeOffset> nextRuns, CancellationToken cancellationToken)
        {
            foreach (var job in Jobs.Values.Where(j => j.IsEnabled))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // Stopping here still lets Run's finally persist whatever due times were
                    // updated before cancellation.
                    return;
                }

                var jobName = job.Name;

                // A job with no stored due time runs immediately, unlike the every-node
                // coordinator, which defers new jobs by five minutes.
                if (!nextRuns.TryGetValue(jobName, out var nextRun) || clock.GetUtcTime() >= nextRun)
                {
                    using var jobActivity = global::Octopus.Diagnostics.OpenTelemetry.ActivitySources.JobScheduler.StartActivity("Waiting for " + job.Name);

                    var result = await jobRunner.Run(job, cancellationToken);

                    // With no next run time reported, the entry is left as it was, or stays absent
                    // for a new job, so the job runs again on the next pass.
                    if (result.NextRunTime.HasValue)
                    {
                        nextRuns[job.Name] = result.NextRunTime.Value;
                    }
                }
            }
        }

        protected virtual async Task<Dictionary<string, DateTimeOffset>> GetNextRuns(CancellationToken cancellationToken)
        {
            // The transaction is only read from and is disposed without a commit.
            using var trn = await rawStore.BeginTransactionAsync(nameof(OnePerClusterJobCoordinator), cancellationToken, System.Data.IsolationLevel.ReadCommitted);

            var config = await trn.LoadRequiredAsync<ScheduleConfiguration>(ScheduleConfiguration.SingletonId, cancellationToken);

            return config.ClusterJobsNextRun;
        }

        protected virtual async Task UpdateLastRuns(Dictionary<string, DateTimeOffset> nextRuns, CancellationToken cancellationToken)
        {
            using var trn = await rawStore.BeginTransactionAsync(nameof(OnePerClusterJobCoordinator), cancellationToken, System.Data.IsolationLevel.ReadCommitted);

            // The record is reloaded rather than reused from GetNextRuns, so only
            // ClusterJobsNextRun is replaced and every other field keeps its currently stored
            // value.
            var config = await trn.LoadRequiredAsync<ScheduleConfiguration>(ScheduleConfiguration.SingletonId, cancellationToken);
            config.ClusterJobsNextRun = nextRuns;

            trn.Update(config);
            await trn.CommitAsync(cancellationToken);
        }
    }
}
