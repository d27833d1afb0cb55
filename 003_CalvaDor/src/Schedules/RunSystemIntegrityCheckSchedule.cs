/*
 * Runs RunSystemIntegrityCheck only on the leader: first one minute after start, then once a day.
 * Starts enabled.
 */
using System;
using Octopus.Core.Model.Clustering;

namespace CalvaDor.Schedules
{
    public class RunSystemIntegrityCheckSchedule : IRunOnASchedule<RunSystemIntegrityCheck>
    {
        /// <summary>
        /// Cleared by the first GetTimeUntilNextTrigger call, which alone returns the one-minute
        /// delay.
        /// </summary>
        bool firstRun = true;

        public bool AppliesToLeadershipRank(LeadershipRank rank)
        {
            return rank == LeadershipRank.Leader;
        }

        public TimeSpan GetTimeUntilNextTrigger()
        {
            if (firstRun)
            {
                firstRun = false;
                return TimeSpan.FromMinutes(1);
            }
            return TimeSpan.FromDays(1);
        }

        public bool IsEnabled { get; set; } = true;
    }
}
