/*
 * Schedule for ProcessRecurringScheduledDeployments: enabled by default through a settable
 * IsEnabled, it applies only to the leader rank and returns a fixed 30-second delay before each
 * next trigger.
 */
using System;
using Octopus.Core.Model.Clustering;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace CalvaDor.Schedules
{
    public class ProcessRecurringScheduledDeploymentsSchedule :
        IRunOnASchedule<ProcessRecurringScheduledDeployments>
    {
        public bool IsEnabled { get; set; } = true;

        public TimeSpan GetTimeUntilNextTrigger()
        {
            return TimeSpan.FromSeconds(30);
        }

        public bool AppliesToLeadershipRank(LeadershipRank rank)
        {
            return rank == LeadershipRank.Leader;
        }
    }
}
