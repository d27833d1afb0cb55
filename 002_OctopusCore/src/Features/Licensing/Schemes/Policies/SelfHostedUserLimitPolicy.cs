/*
 * Compares the user count from the self-hosted calculator with the user limit on the effective
 * license key and records a message on the result builder. Apply turns the limit status into one
 * of these: an error that prevents activities, a warning, a notice or an info entry. All of them
 * are recorded under the core license feature id. CanSafelyAddUser repeats the count with a
 * prospective user included and reports whether that count stays within the effective limit.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Users;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class SelfHostedUserLimitPolicy : ILicensingPolicy
    {
        /// <summary>
        /// Produces every user count here, both for status reporting and for the add check.
        /// </summary>
        readonly SelfHostedUserUsageCalculator userUsageCalculator;

        public SelfHostedUserLimitPolicy(SelfHostedUserUsageCalculator userUsageCalculator)
        {
            this.userUsageCalculator = userUsageCalculator;
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            var userLimit = resultBuilder.EffectiveLicenseKey.UserLimit;

            // The key is passed in, but the self-hosted calculator counts users without consulting
            // it.
            var userUsage = userUsageCalculator.GetUsageForLicensing(resultBuilder.EffectiveLicenseKey);

            var status = userLimit.GetLimitStatus(userUsage);
            switch (status)
            {
                // Only this case prevents activities. InOverrun uses the same text but is recorded
                // as a warning.
                case LimitStatus.ExceedingLimit:
                    resultBuilder.AddLimitErrorAndPreventActivities(
                        LicenseKey.CoreLicenseFeatureId,
                        userLimit,
                        userUsage,
                        $"Your license allows {userLimit.LicenseLimitDescription} {"user".Plural(userLimit.LicensedLimit)}. You currently have {userUsage} {"user".Plural(userUsage)}, which exceeds your license limit. Please reduce your usage to meet your license limit or modify your license.");
                    break;
                case LimitStatus.InOverrun:
                    resultBuilder.AddLimitWarning(
                        LicenseKey.CoreLicenseFeatureId,
                        userLimit,
                        userUsage,
                        $"Your license allows {userLimit.LicenseLimitDescription} {"user".Plural(userLimit.LicensedLimit)}. You currently have {userUsage} {"user".Plural(userUsage)}, which exceeds your license limit. Please reduce your usage to meet your license limit or modify your license.");
                    break;
                // At the limit the message leaves out the current count and only warns.
                case LimitStatus.AtLimit:
                    resultBuilder.AddLimitWarning(
                        LicenseKey.CoreLicenseFeatureId,
                        userLimit,
                        userUsage,
                        $"You've reached your license’s {userLimit.LicenseLimitDescription}-user limit. To increase your user limit, modify your license.");
                    break;
                case LimitStatus.AlmostAtLimit:
                    resultBuilder.AddLimitNotice(
                        LicenseKey.CoreLicenseFeatureId,
                        userLimit,
                        userUsage,
                        $"You're approaching your license’s {userLimit.LicenseLimitDescription}-user limit. You currently have {userUsage} {"user".Plural(userUsage)}. To increase your user limit, modify your license.");
                    break;
                // An info entry is recorded even when usage is comfortably under the limit.
                case LimitStatus.UnderLimit:
                    resultBuilder.AddLimitInfo(
                        LicenseKey.CoreLicenseFeatureId,
                        userLimit,
                        userUsage,
                        $"Your license allows {userLimit.LicenseLimitDescription} {"user".Plural(userLimit.LicensedLimit)}. You currently have {userUsage} {"user".Plural(userUsage)}.");
                    break;
            }
        }

        /// <summary>
        /// The candidate user goes to the calculator, so the count includes them before
        /// IsExceedingEffectiveLimit decides.
        /// </summary>
        internal bool CanSafelyAddUser(LicenseCheckResultBuilder resultBuilder, User newUserToAdd)
        {
            var userLimit = resultBuilder.EffectiveLicenseKey.UserLimit;

            // A null or unlimited limit returns true without querying the database.
            if (userLimit == null || userLimit.IsUnlimited)
                return true;

            var usage = userUsageCalculator.GetUsageForLicensing(resultBuilder.EffectiveLicenseKey, newUserToAdd);
            return !userLimit.IsExceedingEffectiveLimit(usage);
        }
    }
}
