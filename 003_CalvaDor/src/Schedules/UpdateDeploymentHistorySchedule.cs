/*
 * Triggers UpdateDeploymentHistory every 30 seconds while enabled, and only on the cluster leader.
 */
using System;
using Octopus.Core.Model.Clustering;

namespace CalvaDor.Schedules
{
    public class UpdateDeploymentHistorySchedule : IRunOnASchedule<UpdateDeploymentHistory>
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
