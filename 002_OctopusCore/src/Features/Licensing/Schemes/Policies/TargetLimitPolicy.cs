using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class TargetLimitPolicy
    {
        /// <summary>
        /// Decides whether enabling one target stays within the target limit.
        /// </summary>
        public static bool CanSafelyEnableTarget(TargetsLicenseLimit targetLimit, TargetLimitUsageCalculator targetLimitUsageCalculator)
        {
            var usage = targetLimitUsageCalculator.GetUsage(targetLimit);
            // CountDisabled is a flag that specifies if disabled targets should count towards the target limit
            // if CountDisabled == false, then we need to ensure that the target being enabled doesn't put us over
            // the limit by adding 1. If we're counting disabled targets we know we're not making the usage worse.
            if (!targetLimit.CountDisabled)
                usage++;

            // The effective limit is used, so usage equal to the licensed number may still be
            // allowed.
            return !targetLimit.IsExceedingEffectiveLimit(usage);
        }
    }
}
