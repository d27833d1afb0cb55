/*
 * Checks deployment-target usage against the target limit in the effective license key and records
 * one limit message for the core feature on the result builder. Apply reports the current count,
 * while the two CanSafely methods answer whether a pending change stays within the limit. Counting
 * goes to the injected TargetLimitUsageCalculator, which receives the limit and the number of
 * targets about to be added. That lets the same calculator serve reporting, with zero extra, and
 * admission checks, with the requested number. Unlimited limits short-circuit all three paths
 * before any status is worked out.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

public class OctopusCloudTargetLimitPolicy : ILicensingPolicy
{
    private readonly TargetLimitUsageCalculator targetLimitUsageCalculator;

    public OctopusCloudTargetLimitPolicy(TargetLimitUsageCalculator targetLimitUsageCalculator)
    {
        this.targetLimitUsageCalculator = targetLimitUsageCalculator;
    }

    public void Apply(LicenseCheckResultBuilder resultBuilder)
    {
        var targetLimit = resultBuilder.EffectiveLicenseKey.TargetLimit;
        // Usage is counted before the unlimited test because the unlimited info message still
        // records the current count; zero means no prospective additions.
        var usage = targetLimitUsageCalculator.GetUsage(targetLimit, 0);

        if (targetLimit.IsUnlimited)
        {
            resultBuilder.AddLimitInfo(
                LicenseKey.CoreLicenseFeatureId,
                targetLimit,
                usage,
                $"Your Octopus Cloud subscription allows unlimited targets.");
            // Returning here keeps an unlimited limit away from GetLimitStatus, so no warning or
            // error is ever raised for it.
            return;
        }

        // Each status maps to one builder call. Only ExceedingLimit uses
        // AddLimitErrorAndPreventActivities; the other cases add a warning, a warning, a notice or
        // info.
        switch (targetLimit.GetLimitStatus(usage))
        {
            case LimitStatus.ExceedingLimit:
                resultBuilder.AddLimitErrorAndPreventActivities(
                    LicenseKey.CoreLicenseFeatureId,
                    targetLimit,
                    usage,
                    $"Your subscription allows {targetLimit.LicenseLimitDescription} {"target".Plural(targetLimit.LicensedLimit)}. You currently have {usage} {"target".Plural(usage)}, which exceeds your subscription limit. You are prevented from performing key activities, such as creating and deploying releases. Please reduce your usage to meet your subscription limit or {OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to modify your subscription."
                );
                break;
            case LimitStatus.InOverrun:
                resultBuilder.AddLimitWarning(
                    LicenseKey.CoreLicenseFeatureId,
                    targetLimit,
                    usage,
                    $"Your subscription allows {targetLimit.LicenseLimitDescription} {"target".Plural(targetLimit.LicensedLimit)}. You currently have {usage} {"target".Plural(usage)}, which exceeds your subscription limit. You are prevented from performing key activities, such as creating and deploying releases. Please reduce your usage to meet your subscription limit or {OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to modify your subscription.");
                break;
            case LimitStatus.AtLimit:
                resultBuilder.AddLimitWarning(
                    LicenseKey.CoreLicenseFeatureId,
                    targetLimit,
                    usage,
                    $"You've reached your subscription's {targetLimit.LicenseLimitDescription}-target limit. To increase your target limit, {OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to modify your subscription.");
                break;
            case LimitStatus.AlmostAtLimit:
                resultBuilder.AddLimitNotice(
                    LicenseKey.CoreLicenseFeatureId,
                    targetLimit,
                    usage,
                    $"You're approaching your subscription's {targetLimit.LicenseLimitDescription}-target limit. You currently have {usage} {"target".Plural(usage)}. To increase your target limit, {OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to modify your subscription.");
                break;
            case LimitStatus.UnderLimit:
                resultBuilder.AddLimitInfo(
                    LicenseKey.CoreLicenseFeatureId,
                    targetLimit,
                    usage,
                    $"Your subscription allows {targetLimit.LicenseLimitDescription} {"target".Plural(targetLimit.LicensedLimit)}. You currently have {usage} {"target".Plural(usage)}.");
                break;
        }
    }

    public bool CanSafelyAddTargets(
        LicenseCheckResultBuilder resultBuilder,
        DeploymentTargetType targetType,
        int numberOfMachinesToAdd)
    {
        var targetLimit = resultBuilder.EffectiveLicenseKey.TargetLimit;

        // A missing limit, an unlimited one, or one that does not cover this target type always
        // allows the addition, and the usage query is skipped in those cases.
        if (targetLimit == null ||
            targetLimit.IsUnlimited ||
            !targetLimit.AppliesToTarget(targetType))
        {
            return true;
        }

        // numberOfMachinesToAdd is passed to the calculator, so the effective limit is judged
        // against the projected count rather than the current one.
        var usage = targetLimitUsageCalculator.GetUsage(targetLimit, numberOfMachinesToAdd);
        return !targetLimit.IsExceedingEffectiveLimit(usage);
    }

    /// <summary>
    /// Determines whether enabling a target would safely stay within the license limit.
    /// Returns false if enabling would exceed the limit (target should remain disabled).
    /// </summary>
    /// <param name="targetLimit">The target limit for which to check if a target can be safely enabled.</param>
    /// <returns>True if the target can be safely enabled, false if it would exceed the license limit.</returns>
    public bool CanSafelyEnableTarget(TargetsLicenseLimit targetLimit)
    {
        // Null and unlimited are settled here, so TargetLimitPolicy's shared check only ever
        // receives a finite limit and this policy's calculator.
        if (targetLimit == null || targetLimit.IsUnlimited) return true;
        return TargetLimitPolicy.CanSafelyEnableTarget(targetLimit, targetLimitUsageCalculator);
    }
}
