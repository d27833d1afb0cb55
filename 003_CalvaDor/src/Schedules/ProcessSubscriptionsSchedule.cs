/*
 * Runs ProcessSubscriptions every 30 seconds, only on the node whose leadership rank is Leader,
 * and starts enabled.
 */
using System;
using Octopus.Core.Model.Clustering;

namespace CalvaDor.Schedules
{
    public class ProcessSubscriptionsSchedule : IRunOnASchedule<ProcessSubscriptions>
    {
        public bool AppliesToLeadershipRank(LeadershipRank rank)
        {
            return rank == LeadershipRank.Leader;
        }

        public TimeSpan GetTimeUntilNextTrigger()
        {
            return TimeSpan.FromSeconds(30);
        }

        public bool IsEnabled { get; set; } = true;
    }
}
