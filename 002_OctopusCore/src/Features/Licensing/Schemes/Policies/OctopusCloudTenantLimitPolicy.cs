/*
 * Checks tenant usage against the tenant limit from the effective license key and records one
 * message per check, much like the target and user policies, but Apply has no separate unlimited
 * branch. Apply and CanSafelyAddTenants both read the limit through GetEffectiveTenantLimit and
 * count tenants with TenantUsageLimitCalculator. They pass the limit's CountDisabled flag, so the
 * limit itself decides whether disabled tenants count. Apply maps the limit status to a message,
 * while the CanSafely methods answer whether a pending creation or enablement stays within the
 * limit.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class OctopusCloudTenantLimitPolicy : ILicensingPolicy
    {
        private readonly TenantUsageLimitCalculator tenantUsageLimitCalculator;

        public OctopusCloudTenantLimitPolicy(TenantUsageLimitCalculator tenantUsageLimitCalculator)
        {
            this.tenantUsageLimitCalculator = tenantUsageLimitCalculator;
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            var tenantLimit = GetEffectiveTenantLimit(resultBuilder);
            // Zero extra tenants gives the current count for reporting, with disabled tenants
            // included or left out according to CountDisabled.
            var usage = tenantUsageLimitCalculator.GetUsage(tenantLimit.CountDisabled, 0);
            // The word form is chosen once from LicensedLimit and reused for the usage figure too,
            // so both numbers in a message share the same form of the word.
            var tenant = "tenant".Plural(tenantLimit.LicensedLimit);

            // There is no unlimited shortcut here, so whatever GetLimitStatus returns for an
            // unlimited limit decides the message.
            switch (tenantLimit.GetLimitStatus(usage))
            {
                case LimitStatus.ExceedingLimit:
                    // ExceedingLimit is the only case that uses the preventing call; InOverrun has
                    // the same text but goes through AddLimitWarning.
                    resultBuilder.AddLimitErrorAndPreventActivities(
                        LicenseKey.CoreLicenseFeatureId,
                        tenantLimit,
                        usage,
                        $"Your subscription allows {tenantLimit.LicenseLimitDescription} {tenant}. You currently have {usage} {tenant}, which exceeds your subscription limit. You are prevented from performing key activities, such as creating and deploying releases. Please reduce your usage to meet your subscription limit or {OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to modify your subscription.");
                    break;
                case LimitStatus.InOverrun:
                    resultBuilder.AddLimitWarning(
                        LicenseKey.CoreLicenseFeatureId,
                        tenantLimit,
                        usage,
                        $"Your subscription allows {tenantLimit.LicenseLimitDescription} {tenant}. You currently have {usage} {tenant}, which exceeds your subscription limit. You are prevented from performing key activities, such as creating and deploying releases. Please reduce your usage to meet your subscription limit or {OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to modify your subscription.");
                    break;
                case LimitStatus.AtLimit:
                    resultBuilder.AddLimitWarning(
                        LicenseKey.CoreLicenseFeatureId,
                        tenantLimit,
                        usage,
                        $"You've reached your subscription's {tenantLimit.LicenseLimitDescription}-tenant limit. To increase your tenant limit, {OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to modify your subscription.");
                    break;
                case LimitStatus.AlmostAtLimit:
                    resultBuilder.AddLimitNotice(
                        LicenseKey.CoreLicenseFeatureId,
                        tenantLimit,
                        usage,
                        $"You're approaching your subscription's {tenantLimit.LicenseLimitDescription}-tenant limit. You currently have {usage} {tenant}. To increase your tenant limit, {OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to modify your subscription.");
                    break;
                case LimitStatus.UnderLimit:
                    resultBuilder.AddLimitInfo(
                        LicenseKey.CoreLicenseFeatureId,
                        tenantLimit,
                        usage,
                        $"Your subscription allows {tenantLimit.LicenseLimitDescription} {tenant}. You currently have {usage} {tenant}.");
                    break;
            }
        }

        public bool CanSafelyAddTenants(LicenseCheckResultBuilder resultBuilder, int numberOfTenantsToAdd)
        {
            var tenantLimit = GetEffectiveTenantLimit(resultBuilder);

            // A null or unlimited limit allows the addition without querying usage.
            if (tenantLimit == null || tenantLimit.IsUnlimited)
            {
                return true;
            }

            // Uses the same CountDisabled rule as Apply, with numberOfTenantsToAdd passed in so
            // the projected count is compared with the effective limit.
            var usage = tenantUsageLimitCalculator.GetUsage(tenantLimit.CountDisabled, numberOfTenantsToAdd);
            return !tenantLimit.IsExceedingEffectiveLimit(usage);
        }

        /// <summary>
        /// The single place where both Apply and CanSafelyAddTenants read the tenant limit from the
        /// builder's effective key.
        /// </summary>
        private static TenantLicenseLimit GetEffectiveTenantLimit(LicenseCheckResultBuilder resultBuilder)
        {
            return resultBuilder.EffectiveLicenseKey.TenantLimit;
        }

        /// <summary>
        /// Determines whether enabling a tenant would safely stay within the license limit.
        /// Returns false if enabling would exceed the limit (tenant should remain disabled).
        /// </summary>
        /// <param name="tenantLimit">The tenant limit for which to check if a tenant can be safely enabled.</param>
        /// <returns>True if the tenant can be safely enabled, false if it would exceed the license limit.</returns>
        public bool CanSafelyEnableTenant(TenantLicenseLimit tenantLimit)
        {
            // Null and unlimited are settled locally; finite limits go to TenantLimitPolicy's
            // shared check together with this policy's calculator.
            if (tenantLimit == null || tenantLimit.IsUnlimited) return true;
            return TenantLimitPolicy.CanSafelyEnableTenant(tenantLimit, tenantUsageLimitCalculator);
        }
    }
}
