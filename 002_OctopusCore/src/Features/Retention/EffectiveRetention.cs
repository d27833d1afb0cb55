/*
 * Computes effective retention from the license limit and a configured or stored setting. When the
 * license is limited, the setting is capped at EffectiveLimit days. When it is unlimited, the
 * caller's setting is mostly left as it is.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Lifecycles.Retention;

namespace Octopus.Core.Features.Retention
{
    using BuiltInFeed = Octopus.Core.Model.Feeds.BuiltInFeed;
    public class EffectiveRetention
    {
        /// <summary>
        /// For example, a limit of 30 with 10 configured days gives 10 days, while 60 configured
        /// days keeps 30. An unlimited license with no configured days gives keep forever, and with
        /// 60 configured days it gives 60 days.
        /// </summary>
        public static RetentionPolicy DetermineRetentionPeriod(RetentionLicenseLimit retentionLicenseLimit,RetentionDefaultConfiguration retentionDefaultConfiguration)
        {
            var retentionPolicy = retentionLicenseLimit.IsUnlimited
                ? RetentionPolicy.KeepForever()
                : new RetentionPolicy(retentionLicenseLimit.EffectiveLimit, RetentionPolicyUnit.Days);

            // The ShouldKeepForever test comes first, so the comparison with QuantityToKeep is
            // only made against a finite policy.
            if (retentionDefaultConfiguration.RetentionDays != null &&
                (retentionPolicy.ShouldKeepForever ||
                retentionDefaultConfiguration.RetentionDays < retentionPolicy.QuantityToKeep))
            {
                retentionPolicy =
                    new RetentionPolicy(retentionDefaultConfiguration.RetentionDays.Value,
                        RetentionPolicyUnit.Days);
            }

            return retentionPolicy;
        }

        /// <summary>
        /// An unlimited license leaves the input untouched, including null. Otherwise, null,
        /// forever and default policies become EffectiveLimit days, and count-based ones are kept
        /// or replaced as below. Any other policy kind is returned as it is.
        /// </summary>
        [return: NotNullIfNotNull("existingRetentionPeriod")]
        public static ReleaseRetentionPolicy? DetermineRetentionPeriod(RetentionLicenseLimit retentionLicenseLimit,
            ReleaseRetentionPolicy? existingRetentionPeriod)
        {
            if (retentionLicenseLimit.IsUnlimited) return existingRetentionPeriod;

            if (existingRetentionPeriod == null ||
                existingRetentionPeriod is ForeverReleaseRetentionPolicy ||
                existingRetentionPeriod is DefaultReleaseRetentionPolicy)
            {
                return new CountBasedReleaseRetentionPolicy(retentionLicenseLimit.EffectiveLimit, RetentionPolicyUnit.Days);
            }

            // Overwrite the current setup if we reduced the licensed retention period and the existing one is count-based.
            if (existingRetentionPeriod is CountBasedReleaseRetentionPolicy existingRetentionPeriodCount)
            {
                // Any unit other than days is replaced outright. In days with a limit of 30, a
                // policy of 40 days becomes 30 days and one of 20 days is kept.
                if (existingRetentionPeriodCount.Unit != RetentionPolicyUnit.Days ||
                    existingRetentionPeriodCount.QuantityToKeep > retentionLicenseLimit.EffectiveLimit)
                {
                    return new CountBasedReleaseRetentionPolicy(retentionLicenseLimit.EffectiveLimit,
                        RetentionPolicyUnit.Days);
                }
            }

            return existingRetentionPeriod;
        }

        /// <summary>
        /// Returns the feed's unreleased package retention capped at the limit. With a limit of 30,
        /// a feed value of 10 gives 10, a value of 45 or 30 gives 30, and null gives 30. An
        /// unlimited license returns the feed value, which may be null.
        /// </summary>
        public static int? DetermineFeedRetentionDays(RetentionLicenseLimit retentionLicenseLimit,
            BuiltInFeed feed)
        {
            if (retentionLicenseLimit.IsUnlimited) return feed.DeleteUnreleasedPackagesAfterDays;

            if (feed.DeleteUnreleasedPackagesAfterDays == null)
                return retentionLicenseLimit.EffectiveLimit;

            if (feed.DeleteUnreleasedPackagesAfterDays <
                retentionLicenseLimit.EffectiveLimit)
                return feed.DeleteUnreleasedPackagesAfterDays;

            return retentionLicenseLimit.EffectiveLimit;
        }
    }
}
