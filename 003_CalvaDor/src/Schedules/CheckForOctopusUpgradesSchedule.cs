/*
 * Schedules the leader-only upgrade check 30 seconds after the first call, then every 8 hours
 * while the injected task history shows success or no result, and every day after a failed run.
 * The history must be the same instance the task updates for the interval to change.
 */
using System;
using Octopus.Core.Model.Clustering;
using Octopus.Shared.Configuration;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Schedules
{
    public class CheckForOctopusUpgradesSchedule : IRunOnASchedule<CheckForOctopusUpgrades>
    {
        public bool IsEnabled { get; set; } = true;

        bool firstRun = true;
        readonly CheckForOctopusUpgradesTaskHistory checkForOctopusUpgradesTaskHistory;

        public CheckForOctopusUpgradesSchedule(CheckForOctopusUpgradesTaskHistory checkForOctopusUpgradesTaskHistory)
        {
            this.checkForOctopusUpgradesTaskHistory = checkForOctopusUpgradesTaskHistory;
        }

        public bool AppliesToLeadershipRank(LeadershipRank rank)
        {
            return rank == LeadershipRank.Leader;
        }

        public TimeSpan GetTimeUntilNextTrigger()
        {
            if (firstRun)
            {
                firstRun = false;
                return TimeSpan.FromSeconds(30);
            }

            // A null result, meaning no run has been recorded yet, counts as success.
            if (checkForOctopusUpgradesTaskHistory.LastRunSucceeded ?? true)
            {   
                return TimeSpan.FromHours(8);
            }
            return TimeSpan.FromDays(1);
        }
    }
}
