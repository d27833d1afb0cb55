/*
 * Schedule for CheckTentacleHealth: enabled by default, it applies only to the leader node and
 * asks for the next trigger 30 seconds after each one.
 */
using System;
using Octopus.Core.Model.Clustering;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace CalvaDor.Schedules
{
    public class CheckTentacleHealthSchedule : IRunOnASchedule<CheckTentacleHealth>
    {
        public bool IsEnabled { get; set; } = true;

        public bool AppliesToLeadershipRank(LeadershipRank rank)
        {
            return rank == LeadershipRank.Leader;
        }

        public TimeSpan GetTimeUntilNextTrigger()
        {
            return TimeSpan.FromSeconds(30);
        }
    }
}
