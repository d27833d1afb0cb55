/*
 * Grades an Octopus Cloud trial's remaining or elapsed days into one licensing message for the
 * core feature, using the same rules as the subscription period policy plus one extra tier. The
 * day count comes from the injected clock's UTC date and the effective key's end date. After the
 * two-day grace period, an error blocks key activities. Within the grace period, or on the end
 * date, a warning is raised. An end date less than a week away gives a notice, and anything
 * further out gives info.
 */
using System.Globalization;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Shared.Links;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class OctopusCloudTrialPeriodPolicy : ILicensingPolicy
    {
        private static readonly string MoreInformationMessage =
            $"Please visit {OctoLink.Create("OctopusCloudAccount")} for more information.";

        /// <summary>
        /// Number of days after the end date during which only a warning is raised.
        /// </summary>
        public static readonly int GracePeriodInDays = 2;
        private readonly IClock clock;

        public OctopusCloudTrialPeriodPolicy(IClock clock)
        {
            this.clock = clock;
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            var expiryDate = resultBuilder.EffectiveLicenseKey.EffectiveEndDate;
            // The messages read this as positive before the end date, zero on it and negative
            // after it.
            var license = clock.NowUtcLocalDate().DaysUntil(expiryDate);

            var expiredFor = -license;

            // An end date three days ago gives license = -3 and expiredFor = 3, which is greater
            // than 2, so the error branch runs; an end date two days ago still gets a warning.
            if (expiredFor > GracePeriodInDays)
            {
                resultBuilder.AddErrorMessageAndPreventActivities(LicenseKey.CoreLicenseFeatureId,
                    $"Your Octopus Cloud Trial expired on {expiryDate.ToString("D", CultureInfo.InvariantCulture)} ({expiredFor} {"day".Plural(expiredFor)} ago) has not been renewed. You will be prevented from performing key activities, like creating and deploying releases. {MoreInformationMessage}",
                    messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
            }
            else if (expiredFor > 0)
            {
                resultBuilder.AddWarningMessage(LicenseKey.CoreLicenseFeatureId,
                    $"Your Octopus Cloud Trial expired on {expiryDate.ToString("D", CultureInfo.InvariantCulture)} ({expiredFor} {"day".Plural(expiredFor)} ago) has not been renewed. We have given you a grace period of {GracePeriodInDays} extra {"day".Plural(GracePeriodInDays)}. Once this grace period expires you will be prevented performing key activities, like creating and deploying releases. {MoreInformationMessage}",
                    messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
            }
            else if (license == 0)
            {
                // On the end date itself license is 0, which the grace-period tests above leave
                // untouched, so this case needs its own branch.
                resultBuilder.AddWarningMessage(LicenseKey.CoreLicenseFeatureId, $"Your Octopus Cloud Trial expires today. {MoreInformationMessage}",
                    messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
            }
            else if (license < 7)
            {
                // Reached for license 1 through 6, since zero and negative counts were handled
                // above; five days left gives a notice instead of info.
                resultBuilder.AddNoticeMessage(LicenseKey.CoreLicenseFeatureId,
                    $"Your Octopus Cloud Trial is valid until {expiryDate.ToString("D", CultureInfo.InvariantCulture)} ({license} {"day".Plural(license)} away). {MoreInformationMessage}",
                    messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
            }
            else
            {
                // Seven or more days left.
                resultBuilder.AddInfoMessage(LicenseKey.CoreLicenseFeatureId,
                    $"Your Octopus Cloud Trial is valid until {expiryDate.ToString("D", CultureInfo.InvariantCulture)} ({license} {"day".Plural(license)} away). {MoreInformationMessage}",
                    messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
            }
        }
    }
}
