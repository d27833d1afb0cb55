/*
 * Schedule for LetsEncryptCertificateExpiryCheck on the leader node only: the first delay is 7
 * minutes and every later delay is 27 hours, so the check time shifts three hours later each day.
 */
using System;
using Octopus.Core.Model.Clustering;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace CalvaDor.Schedules
{
    public class LetsEncryptCertificateExpiryCheckSchedule : IRunOnASchedule<LetsEncryptCertificateExpiryCheck>
    {
        bool firstRun = true;

        public bool IsEnabled { get; set; } = true;

        public TimeSpan GetTimeUntilNextTrigger()
        {
            if (firstRun)
            {
                firstRun = false;
                return TimeSpan.FromMinutes(7);
            }

            return TimeSpan.FromHours(27);
        }

        public bool AppliesToLeadershipRank(LeadershipRank rank)
        {
            return rank == LeadershipRank.Leader;
        }
    }
}
