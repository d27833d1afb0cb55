/*
 * Shortcuts that ask GetLimitStatus about a usage count and test for a single status: beyond the
 * effective limit, or above the licensed limit but within the overrun.
 */
namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    public static class LicenseLimitExtensionMethods
    {
        public static bool IsExceedingEffectiveLimit(this LicenseLimit licenseLimit, int count)
            => licenseLimit.GetLimitStatus(count) == LimitStatus.ExceedingLimit;

        public static bool IsInLicensedLimitOverrun(this LicenseLimit licenseLimit, int count)
            => licenseLimit.GetLimitStatus(count) == LimitStatus.InOverrun;
    }
}
