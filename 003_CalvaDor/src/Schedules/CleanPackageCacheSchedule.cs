/*
 * Schedule for CleanPackageCache that returns true for every leadership rank, so it is not limited
 * to the leader; the first delay is 30 minutes, then 4 hours each time.
 */
using System;
using Octopus.Core.Model.Clustering;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace CalvaDor.Schedules
{
    public class CleanPackageCacheSchedule : IRunOnASchedule<CleanPackageCache>
    {
        bool firstRun = true;

        public bool IsEnabled { get; set; } = true;

        public bool AppliesToLeadershipRank(LeadershipRank rank)
        {
            return true;
        }

        public TimeSpan GetTimeUntilNextTrigger()
        {
            if (firstRun)
            {
                // Cleared on the first call, so only that call gets the 30-minute delay.
                firstRun = false;
                return TimeSpan.FromMinutes(30);
            }
            return TimeSpan.FromHours(4);
        }
    }
}
