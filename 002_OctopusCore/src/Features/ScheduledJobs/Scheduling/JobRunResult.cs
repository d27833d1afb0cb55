/*
 * Outcome of one job run: whether it succeeded, and the next run time the job reported, which may
 * be null.
 */
namespace Octopus.Core.Features.ScheduledJobs.Scheduling
{
    public class JobRunResult
    {
        public JobRunResult(DateTimeOffset? nextJobRunTime, bool jobRanSuccessfully)
        {
            NextRunTime = nextJobRunTime;
            JobRanSuccessfully = jobRanSuccessfully;
        }

        public DateTimeOffset? NextRunTime { get; }
        public bool JobRanSuccessfully { get; }
    }
}
