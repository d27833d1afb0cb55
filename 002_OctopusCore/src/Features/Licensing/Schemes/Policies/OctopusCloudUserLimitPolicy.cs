/*
 * Checks the user count against the user limit in the effective license key and reports it on the
 * result builder, or answers whether one more user fits. Usage comes from
 * OctopusCloudUserUsageCalculator, which is given the whole license key rather than just the
 * limit, so the key's excluded email domains are left out of the count. Apply handles unlimited
 * limits with an info message and returns; otherwise it maps the limit status to one message.
 * CanSafelyAddUser works out the projected count with the candidate user included.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Users;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

public class OctopusCloudUserLimitPolicy : ILicensingPolicy
{
    private readonly OctopusCloudUserUsageCalculator userUsageCalculator;

    public OctopusCloudUserLimitPolicy(OctopusCloudUserUsageCalculator userUsageCalculator)
    {
        this.userUsageCalculator = userUsageCalculator;
    }

    public void Apply(LicenseCheckResultBuilder resultBuilder)
    {
        var effectiveLimit = resultBuilder.EffectiveLicenseKey;
        var userLimit = effectiveLimit.UserLimit;
        // The full key is passed instead of userLimit because the calculator merges the key's
        // ExcludedUserEmailDomains into its own exclusion list.
        var usage = userUsageCalculator.GetUsageForLicensing(effectiveLimit);

        if (userLimit.IsUnlimited)
        {
            resultBuilder.AddLimitInfo(
                LicenseKey.CoreLicenseFeatureId,
                userLimit,
                usage,
                $"Your Octopus Cloud subscription allows unlimited users.");
            // Returning here keeps unlimited limits away from GetLimitStatus, so they only ever
            // produce this info entry.
            return;
        }

        // Only ExceedingLimit blocks key activities; InOverrun, AtLimit, AlmostAtLimit and
        // UnderLimit add a warning, a warning, a notice and info respectively.
        switch (userLimit.GetLimitStatus(usage))
        {
            case LimitStatus.ExceedingLimit:
                resultBuilder.AddLimitErrorAndPreventActivities(
                    LicenseKey.CoreLicenseFeatureId,
                    userLimit,
                    usage,
                    $"Your subscription allows {userLimit.LicenseLimitDescription} {"user".Plural(userLimit.LicensedLimit)}. You currently have {usage} {"user".Plural(usage)}, which exceeds your subscription limit. You are prevented from performing key activities, such as creating and deploying releases. Please reduce your usage to meet your subscription limit or {OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to modify your subscription.");
                break;
            case LimitStatus.InOverrun:
                resultBuilder.AddLimitWarning(
                    LicenseKey.CoreLicenseFeatureId,
                    userLimit,
                    usage,
                    $"Your subscription allows {userLimit.LicenseLimitDescription} {"user".Plural(userLimit.LicensedLimit)}. You currently have {usage} {"user".Plural(usage)}, which exceeds your subscription limit. You are prevented from performing key activities, such as creating and deploying releases. Please reduce your usage to meet your subscription limit or {OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to modify your subscription.");
                break;
            case LimitStatus.AtLimit:
                resultBuilder.AddLimitWarning(
                    LicenseKey.CoreLicenseFeatureId,
                    userLimit,
                    usage,
                    $"You've reached your subscription's {userLimit.LicenseLimitDescription}-user limit. To increase your user limit, {OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to modify your subscription.");
                break;
            case LimitStatus.AlmostAtLimit:
                resultBuilder.AddLimitNotice(
                    LicenseKey.CoreLicenseFeatureId,
                    userLimit,
                    usage,
                    $"You're approaching your subscription's {userLimit.LicenseLimitDescription}-user limit. You currently have {usage} {"user".Plural(usage)}. To increase your user limit, {OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to modify your subscription.");
                break;
            case LimitStatus.UnderLimit:
                resultBuilder.AddLimitInfo(
                    LicenseKey.CoreLicenseFeatureId,
                    userLimit,
                    usage,
                    $"Your subscription allows {userLimit.LicenseLimitDescription} {"user".Plural(userLimit.LicensedLimit)}. You currently have {usage} {"user".Plural(usage)}.");
                break;
        }
    }

    /// <summary>
    /// Determines whether adding a user would safely stay within the license limit.
    /// Returns false if adding would exceed the limit (user creation should be blocked).
    /// </summary>
    internal bool CanSafelyAddUser(LicenseCheckResultBuilder resultBuilder, User? newUserToAdd)
    {
        var effectiveLimit = resultBuilder.EffectiveLicenseKey;
        var userLimit = effectiveLimit.UserLimit;

        // A null or unlimited limit allows the user without running the usage query.
        if (userLimit == null || userLimit.IsUnlimited) return true;
        // Passing newUserToAdd lets the count include the candidate; with null it is counted the
        // same way as Apply's usage.
        var usage = userUsageCalculator.GetUsageForLicensing(effectiveLimit, newUserToAdd);
        return !userLimit.IsExceedingEffectiveLimit(usage);
    }
}
