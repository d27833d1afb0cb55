/*
 * Schedule for FailOrphanedTasks on the leader node only: the first call to
 * GetTimeUntilNextTrigger returns 5 minutes and clears firstRun, and every later call returns 1
 * hour.
 */
using System;
using Octopus.Core.Model.Clustering;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace CalvaDor.Schedules
{
    public class FailOrphanedTasksSchedule : IRunOnASchedule<FailOrphanedTasks>
    {
        bool firstRun = true;

        public bool IsEnabled { get; set; } = true;

        public TimeSpan GetTimeUntilNextTrigger()
        {
            if (firstRun)
            {
                firstRun = false;
                return TimeSpan.FromMinutes(5);
            }

            return TimeSpan.FromHours(1);
        }

        public bool AppliesToLeadershipRank(LeadershipRank rank)
        {
            return rank == LeadershipRank.Leader;
        }
    }
}
