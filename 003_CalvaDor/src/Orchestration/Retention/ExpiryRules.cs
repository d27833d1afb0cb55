/*
 * Decides whether a release has expired under a retention policy, with separate rules for releases
 * that have deployments and releases that have none. The constructor computes day-based cut-off
 * dates once from the supplied time, and HasExpired compares each release's Assembled date against
 * them. MaximumExpiry exposes the later of the two cut-offs.
 */
using System;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Model;
using CalvaDor.Orchestration.Retention;

namespace CalvaDor.Orchestration.Retention
{

    class ExpiryRules
    {
        readonly RetentionPolicy policy;
        /// <summary>
        /// MaxValue stays when the unit is not days and still feeds MaximumExpiry, though
        /// HasExpired returns before reading it.
        /// </summary>
        readonly DateTimeOffset deployedExpiresAfter = DateTimeOffset.MaxValue;
        readonly DateTimeOffset undeployedExpiresAfter = DateTimeOffset.MaxValue;
        
        public ExpiryRules(RetentionPolicy policy, DateTimeOffset now)
        {
            this.policy = policy;

            // Example: with QuantityToKeep 30 and now at day 100, the cut-off is day 69 (minus 31
            // days).
            if (policy.DeployedReleases.Unit == RetentionUnit.Days)
                deployedExpiresAfter = policy.DeployedReleases.ShouldKeepForever
                    ? DateTimeOffset.MinValue
                    : now
                        .AddDays(-policy.DeployedReleases.QuantityToKeep - 1);

            if (policy.UndeployedReleases.Unit == RetentionUnit.Days)
                undeployedExpiresAfter = policy.UndeployedReleases.ShouldKeepForever
                    ? DateTimeOffset.MinValue
                    : now
                        .AddDays(-policy.UndeployedReleases.QuantityToKeep - 1);

            // A non-day unit leaves MaxValue on its side, so that side wins.
            MaximumExpiry = deployedExpiresAfter > undeployedExpiresAfter ? deployedExpiresAfter : undeployedExpiresAfter;
        }

        public DateTimeOffset MaximumExpiry { get; private set; }

        public bool HasExpired(ReleasesByDate.ReduceResult release, bool hasDeployments)
        {
            var retention = hasDeployments
                ? policy.DeployedReleases
                : policy.UndeployedReleases;

            if (retention.ShouldKeepForever) return false;
            // Any unit other than days counts as expired regardless of date.
            if (retention.Unit != RetentionUnit.Days) return true;

            var expires = hasDeployments
                ? deployedExpiresAfter
                : undeployedExpiresAfter;

            // Strictly earlier: a release assembled exactly at the cut-off is kept, one from day
            // 68 in the example has expired.
            return release.Assembled < expires;
        }
    }
}
