/*
 * Turns the effective license key's end date into one licensing message for the core feature,
 * graded by how many days remain or have passed. The day count is taken from the injected clock's
 * current UTC date, so "today" can be fixed through IClock. Past the grace period, the result
 * builder gets an error that blocks key activities. Within the grace period, or on the end date
 * itself, it gets a warning; otherwise an info message. Every message carries the
 * LicensePeriodPolicy message policy.
 */
using System.Globalization;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Shared.Links;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class OctopusCloudSubscriptionPeriodPolicy : ILicensingPolicy
    {
        private static readonly string MoreInformationMessage = $"Please visit {OctoLink.Create("OctopusCloudAccount")} for more information.";
        /// <summary>
        /// Number of days after the end date during which only a warning is raised; the error
        /// starts on the third day past expiry.
        /// </summary>
        public static readonly int GracePeriodInDays = 2;
        private readonly IClock clock;

        public OctopusCloudSubscriptionPeriodPolicy(IClock clock)
        {
            this.clock = clock;
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            var expiryDate = resultBuilder.EffectiveLicenseKey.EffectiveEndDate;
            // The messages below read this as positive while the end date is ahead, zero on the
            // end date and negative once it has passed.
            var license = clock.NowUtcLocalDate().DaysUntil(expiryDate);

            // Flips the sign so a lapsed subscription gives a positive count: an end date three
            // days back gives license = -3 and expiredFor = 3.
            var expiredFor = -license;

            if (expiredFor > GracePeriodInDays)
            {
                // Reached when expiredFor is 3 or more, since the test is strictly greater than
                // GracePeriodInDays (2).
                resultBuilder.AddErrorMessageAndPreventActivities(LicenseKey.CoreLicenseFeatureId,
                    $"Your Octopus Cloud subscription expired on {expiryDate.ToString("D", CultureInfo.InvariantCulture)} ({expiredFor} {"day".Plural(expiredFor)} ago) has not been renewed. You will be prevented from performing key activities, like creating and deploying releases. {MoreInformationMessage}",
                    messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
            }
            else if (expiredFor > 0)
            {
                // Covers expiredFor of 1 or 2, the days inside the grace period.
                resultBuilder.AddWarningMessage(LicenseKey.CoreLicenseFeatureId,
                    $"Your Octopus Cloud subscription expired on {expiryDate.ToString("D", CultureInfo.InvariantCulture)} ({expiredFor} {"day".Plural(expiredFor)} ago) has not been renewed. We have given you a grace period of {GracePeriodInDays} extra {"day".Plural(GracePeriodInDays)}. Once this grace period expires you will be prevented performing key activities, like creating and deploying releases. {MoreInformationMessage}",
                    messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
            }
            else if (license == 0)
            {
                resultBuilder.AddWarningMessage(LicenseKey.CoreLicenseFeatureId, $"Your Octopus Cloud subscription expires today. {MoreInformationMessage}",
                    messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
            }
            else
            {
                // Reached only when license is positive, because zero and negative counts were
                // handled above.
                resultBuilder.AddInfoMessage(LicenseKey.CoreLicenseFeatureId,
                    $"Your Octopus Cloud subscription is valid until {expiryDate.ToString("D", CultureInfo.InvariantCulture)} ({license} {"day".Plural(license)} away). {MoreInformationMessage}",
                    messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
            }
        }
    }
}
