/*
 * Schedule for DeleteSpace: enabled by default, it applies only to the leader node and returns a
 * fixed 30-minute delay before each next trigger.
 */
using System;
using Octopus.Core.Model.Clustering;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace CalvaDor.Schedules
{
    public class DeleteSpaceSchedule : IRunOnASchedule<DeleteSpace>
    {
        public bool IsEnabled { get; set; } = true;

        public TimeSpan GetTimeUntilNextTrigger()
        {
            return TimeSpan.FromMinutes(30);
        }

        public bool AppliesToLeadershipRank(LeadershipRank rank)
        {
            return rank == LeadershipRank.Leader;
        }
    }
}
