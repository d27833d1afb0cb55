/*
 * Compares deployment target usage with the licence's target limit, which may apply only to
 * certain target types. Apply reads the limit from the effective key, has
 * TargetLimitUsageCalculator count usage against it, and maps the limit status to an error,
 * warning, notice or info message. CanSafelyAddTargets and CanSafelyEnableTarget give a yes/no
 * answer before targets are added or enabled. Both skip the count whenever the limit cannot apply.
 */
using System.Linq;
using Octopus.Core.Features.Licensing.LicenseKeys;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

public class SelfHostedTargetLimitPolicy : ILicensingPolicy
{
    readonly TargetLimitUsageCalculator targetLimitUsageCalculator;

    public SelfHostedTargetLimitPolicy(TargetLimitUsageCalculator targetLimitUsageCalculator)
    {
        this.targetLimitUsageCalculator = targetLimitUsageCalculator;
    }

    public void Apply(LicenseCheckResultBuilder resultBuilder)
    {
        var limit = resultBuilder.EffectiveLicenseKey.TargetLimit;
        var usage = targetLimitUsageCalculator.GetUsage(limit);
        // Example: target types A and B give " (A, B)", which is appended after the word target.
        // With no listed types this is an empty string and the message names no types.
        var typeDescription = limit.TargetTypes.Any() ? " (" + string.Join(", ", limit.TargetTypes) + ")" : string.Empty;

        switch (limit.GetLimitStatus(usage))
        {
            // Only ExceedingLimit blocks activities. Any status not listed here adds nothing.
            case LimitStatus.ExceedingLimit:
                resultBuilder.AddLimitErrorAndPreventActivities(LicenseKey.CoreLicenseFeatureId, limit, usage,
                    $"Your license allows {limit.LicenseLimitDescription} {"target".Plural(limit.LicensedLimit)}{typeDescription}. You currently have {usage} {"target".Plural(usage)}, which exceeds your license limit. Please reduce your usage to meet your license limit or modify your license.");
                break;
            case LimitStatus.InOverrun:
                resultBuilder.AddLimitWarning(LicenseKey.CoreLicenseFeatureId, limit, usage,
                    $"Your license allows {limit.LicenseLimitDescription} {"target".Plural(limit.LicensedLimit)}{typeDescription}. You currently have {usage} {"target".Plural(usage)}, which exceeds your license limit. Please reduce your usage to meet your license limit or modify your license.");
                break;
            case LimitStatus.AtLimit:
                resultBuilder.AddLimitWarning(LicenseKey.CoreLicenseFeatureId, limit, usage,
                    $"You've reached your license's {limit.LicenseLimitDescription}-target {typeDescription} limit. To increase your target limit, modify your license.");
                break;
            case LimitStatus.AlmostAtLimit:
                resultBuilder.AddLimitNotice(LicenseKey.CoreLicenseFeatureId, limit, usage,
                    $"You're approaching your license's {limit.LicenseLimitDescription}-target {typeDescription} limit. You currently have {usage} {"target".Plural(usage)}. To increase your target limit, modify your license.");
                break;
            case LimitStatus.UnderLimit:
                resultBuilder.AddLimitInfo(LicenseKey.CoreLicenseFeatureId, limit, usage,
                    $"Your license allows {limit.LicenseLimitDescription} {"target".Plural(limit.LicensedLimit)}{typeDescription}. You currently have {usage} {"target".Plural(usage)}.");
                break;
        }
    }

    public bool CanSafelyAddTargets(LicenseCheckResultBuilder resultBuilder, DeploymentTargetType targetType, int numberOfMachinesToAdd)
    {
        var limit = resultBuilder.EffectiveLicenseKey.TargetLimit;
        // No count is made when there is no limit, when it is unlimited, or when it does not cover
        // the requested target type. Those cases always return true.
        if (limit is null || limit.IsUnlimited || !limit.AppliesToTarget(targetType))
            return true;

        // The machines about to be added are passed to the calculator, so the projected total
        // rather than the current one is tested against the effective limit.
        var usage = targetLimitUsageCalculator.GetUsage(limit, numberOfMachinesToAdd);
        return !limit.IsExceedingEffectiveLimit(usage);
    }

    /// <summary>
    /// Takes the limit as an argument instead of reading it from a result builder. The real check
    /// is handed to TargetLimitPolicy together with this policy's calculator.
    /// </summary>
    public bool CanSafelyEnableTarget(TargetsLicenseLimit? targetLimit)
    {
        // We don't care that it is null or unlimited.
        if (targetLimit is null || targetLimit.IsUnlimited)
            return true;

        return TargetLimitPolicy.CanSafelyEnableTarget(targetLimit, targetLimitUsageCalculator);
    }
}
