/*
 * Checks the number of tenants against the tenant limit on the effective license key and records a
 * matching entry on the shared result builder. Apply reads the limit from the builder's effective
 * key and gets a count from the calculator, where the limit's CountDisabled flag decides whether
 * disabled tenants are included. It then turns the limit status into an error, warning, notice or
 * info entry under the core license feature id. CanSafelyAddTenants and CanSafelyEnableTenant
 * report whether a proposed change stays within the effective limit, and return true straight away
 * when the limit is null or unlimited.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.RelationalStorage;
using Octopus.Data;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class SelfHostedTenantLimitPolicy : ILicensingPolicy
    {
        /// <summary>
        /// Supplies every tenant count in this class, and is also handed to TenantLimitPolicy for
        /// the enable check.
        /// </summary>
        readonly TenantUsageLimitCalculator tenantUsageLimitCalculator;

        public SelfHostedTenantLimitPolicy(TenantUsageLimitCalculator tenantUsageLimitCalculator)
        {
            this.tenantUsageLimitCalculator = tenantUsageLimitCalculator;
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            var tenantLimit = GetEffectiveTenantLimit(resultBuilder);
            // Passing CountDisabled keeps the count measuring the same thing the limit measures.
            var tenantUsage = tenantUsageLimitCalculator.GetUsage(tenantLimit.CountDisabled);

            // The noun is pluralised from the licensed limit, not from the usage, and that one
            // word is reused in both halves of each message.
            var plural = "tenant".Plural(tenantLimit.LicensedLimit);

            var status = tenantLimit.GetLimitStatus(tenantUsage);
            switch (status)
            {
                // Only this case blocks activities. The overrun case below has identical wording
                // but is recorded as a warning.
                case LimitStatus.ExceedingLimit:
                    resultBuilder.AddLimitErrorAndPreventActivities(
                        LicenseKey.CoreLicenseFeatureId,
                        tenantLimit,
                        tenantUsage,
                        $"Your license allows {tenantLimit.LicenseLimitDescription} {plural}. You currently have {tenantUsage} {plural}, which exceeds your license limit. Please reduce your usage to meet your license limit or modify your license.");
                    break;
                case LimitStatus.InOverrun:
                    resultBuilder.AddLimitWarning(
                        LicenseKey.CoreLicenseFeatureId,
                        tenantLimit,
                        tenantUsage,
                        $"Your license allows {tenantLimit.LicenseLimitDescription} {plural}. You currently have {tenantUsage} {plural}, which exceeds your license limit. Please reduce your usage to meet your license limit or modify your license.");
                    break;
                // Reaching the limit is warned about but does not prevent activities.
                case LimitStatus.AtLimit:
                    resultBuilder.AddLimitWarning(
                        LicenseKey.CoreLicenseFeatureId,
                        tenantLimit,
                        tenantUsage,
                        $"You've reached your license's {tenantLimit.LicenseLimitDescription}-tenant limit. To increase your tenant limit, modify your license.");
                    break;
                case LimitStatus.AlmostAtLimit:
                    resultBuilder.AddLimitNotice(
                        LicenseKey.CoreLicenseFeatureId,
                        tenantLimit,
                        tenantUsage,
                        $"You're approaching your license's {tenantLimit.LicenseLimitDescription}-tenant limit. You currently have {tenantUsage} {plural}. To increase your tenant limit, modify your license.");
                    break;
                // An info entry is recorded even when usage is well under the limit. A status not
                // listed in this switch records nothing.
                case LimitStatus.UnderLimit:
                    resultBuilder.AddLimitInfo(
                        LicenseKey.CoreLicenseFeatureId,
                        tenantLimit,
                        tenantUsage,
                        $"Your license allows {tenantLimit.LicenseLimitDescription} {plural}. You currently have {tenantUsage} {plural}.");
                    break;
            }
        }

        /// <summary>
        /// Counts current tenants plus numberOfTenantsToAdd, so with 8 tenants and 2 to add, a
        /// usage of 10 is tested against the effective limit.
        /// </summary>
        public bool CanSafelyAddTenants(LicenseCheckResultBuilder resultBuilder, int numberOfTenantsToAdd)
        {
            var tenantLimit = GetEffectiveTenantLimit(resultBuilder);

            // A missing or unlimited limit needs no database count.
            if (tenantLimit == null || tenantLimit.IsUnlimited)
                return true;

            var tenantUsage = tenantUsageLimitCalculator.GetUsage(tenantLimit.CountDisabled, numberOfTenantsToAdd);
            return !tenantLimit.IsExceedingEffectiveLimit(tenantUsage);
        }

        /// <summary>
        /// Apply and CanSafelyAddTenants both read the limit through this, so they always judge
        /// against the same key.
        /// </summary>
        static TenantLicenseLimit GetEffectiveTenantLimit(LicenseCheckResultBuilder resultBuilder) => resultBuilder.EffectiveLicenseKey.TenantLimit;

        /// <summary>
        /// Takes the limit directly rather than a builder, and hands it with this instance's
        /// calculator to TenantLimitPolicy.
        /// </summary>
        public bool CanSafelyEnableTenant(TenantLicenseLimit tenantLimit)
        {
            if (tenantLimit == null || tenantLimit.IsUnlimited)
                return true;

            return TenantLimitPolicy.CanSafelyEnableTenant(tenantLimit, tenantUsageLimitCalculator);
        }
    }
}
