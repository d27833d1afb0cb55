/*
 * Two leader-only schedules, each returning a short delay on its first call and four hours after
 * that. The retention job first fires after five minutes and the certificate check after ten. Each
 * class has its own firstRun flag.
 */
using System;
using Octopus.Core.Model.Clustering;
using Octopus.Shared.Configuration;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Schedules
{
    public class ApplyRetentionPoliciesSchedule : IRunOnASchedule<ApplyRetentionPolicies>
    {
        public bool IsEnabled { get; set; } = true;

        bool firstRun = true;
        /// <summary>
        /// Calling this changes state, so only the first call gets the short delay. A second call
        /// made just to read the delay would already return four hours.
        /// </summary>
        public TimeSpan GetTimeUntilNextTrigger()
        {
            if (firstRun)
            {
                firstRun = false;
                return TimeSpan.FromMinutes(5);
            }

            return TimeSpan.FromHours(4);
        }

        /// <summary>
        /// Returns true only for the Leader rank, so nodes of every other rank skip this job.
        /// </summary>
        public bool AppliesToLeadershipRank(LeadershipRank rank)
        {
            return rank == LeadershipRank.Leader;
        }
    }

    public class CertificateExpiryCheckSchedule : IRunOnASchedule<CertificateExpiryCheck>
    {
        public bool IsEnabled { get; set; } = true;

        bool firstRun = true;
        public TimeSpan GetTimeUntilNextTrigger()
        {
            if (firstRun)
            {
                firstRun = false;
                return TimeSpan.FromMinutes(10);
            }

            return TimeSpan.FromHours(4);
        }

        public bool AppliesToLeadershipRank(LeadershipRank rank)
        {
            return rank == LeadershipRank.Leader;
        }
    }
}
