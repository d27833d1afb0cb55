// The rest of RetentionUsageLimitCalculator (a partial class): the one-policy check that its scan and the retention licence policies call, written from those calls.
using System;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Retention;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public partial class RetentionUsageLimitCalculator
    {
        /// <summary>
        /// Rates one retention setting against the limit: a release retention policy, a space default
        /// release retention policy, or a package retention period in days (null keeps packages
        /// without end, so it breaks any limit). The stored-policy scan rates against the effective
        /// limit (the licensed limit plus its overrun); compareExactValue rates a proposed policy
        /// against the licensed limit itself. An unlimited limit passes everything.
        /// </summary>
        internal static bool IsNonCompliant<T>(T retentionPolicy, RetentionLicenseLimit limit, bool compareExactValue = false)
        {
            if (limit.IsUnlimited)
            {
                return false;
            }

            var limitToCheckAgainst = compareExactValue ? limit.LicensedLimit : limit.EffectiveLimit;

            return retentionPolicy switch
            {
                ReleaseRetentionPolicy releasePolicy => IsReleaseRetentionPolicyNonCompliant(releasePolicy, limitToCheckAgainst),
                SpaceDefaultLifecycleReleaseRetentionPolicy spaceDefaultPolicy => IsSpaceDefaultRetentionPolicyNonCompliant(spaceDefaultPolicy, limitToCheckAgainst),
                int days => days > limitToCheckAgainst,
                null => true,
                _ => throw new InvalidOperationException($"Unknown retention policy: {retentionPolicy}")
            };
        }
    }
}
