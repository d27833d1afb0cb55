/*
 * Decides from the Insights license's ValidTo date whether the feature may be used and which
 * license message to show. Every decision rests on GetExpiredDaysAgo, the number of days since
 * ValidTo, which is negative before it. Up to 2 days past counts as a grace period that still
 * allows use, and more than 2 is expired. Being 1 to 9 days before ValidTo draws a warning.
 */
using System.Globalization;
using NodaTime;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.Schemes.Policies;
using Octopus.Shared.Util;
using Octopus.Time;
using IClock = Octopus.Time.IClock;

namespace Octopus.Core.Features.Insights.License
{
    public class InsightsLicensePolicy : ILicenseFeaturePolicy
    {
        /// <summary>
        /// Warnings start once ValidTo is fewer than this many days ahead, so 9 days ahead warns
        /// and 10 does not.
        /// </summary>
        public const int WarningInDays = 10;
        /// <summary>
        /// The number of days after ValidTo that the feature stays usable; the third day after is
        /// the first expired day.
        /// </summary>
        public const int GraceExpiryInDays = 2;
        const string SalesCallout = "Please contact sales@vendor.example.";

        readonly IClock clock;

        public InsightsLicensePolicy(IClock clock)
        {
            this.clock = clock;
        }
        public LicenseFeatureId Id => InsightsLicenseFeature.LicenseFeatureId;

        public bool CanUseFeature(ILicenseFeature licenseFeature)
        {
            // Any other feature type, and null, counts as unusable.
            if (licenseFeature is not InsightsLicenseFeature license)
                return false;

            return !IsExpired(license);
        }

        public LicenseFeatureState GetFeatureState(ILicenseFeature licenseFeature)
        {
            if (licenseFeature is not InsightsLicenseFeature license)
                return LicenseFeatureState.CreateDoesNotHaveFeatureState();

            var inGraceDays = GetExpiredDaysAgo(license);

            if (IsExpired(license))
                return LicenseFeatureState.CreateExpiredState(inGraceDays);

            // Negating gives days remaining: 4 days before ValidTo passes 4, and during grace it
            // passes 0, -1 or -2.
            return LicenseFeatureState.CreateLicencedState(-inGraceDays);
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            // If the effective key has no Insights feature, no message is added at all.
            if (resultBuilder.EffectiveLicenseKey.GetFeature<InsightsLicenseFeature>() is not InsightsLicenseFeature license)
                return;

            var expiredDaysAgo = GetExpiredDaysAgo(license);
            var validTo = license.ValidTo.ToString("D", CultureInfo.InvariantCulture);

            // The checks run from most to least severe and their ranges do not overlap, so at most
            // one message is added. A ValidTo 10 or more days away adds none.
            if (IsExpired(license))
            {
                resultBuilder.AddErrorMessageAndPreventActivities(
                    InsightsLicenseFeature.LicenseFeatureId,
                    $"Your licence for '{license.Id.Value}' expired on {validTo} ({expiredDaysAgo} {"day".Plural(expiredDaysAgo)} ago). You will be prevented from using features provided by the '{license.Id.Value}' feature. {SalesCallout}",
                    messagePolicy: LicenseMessagePolicy.InsightsLicensePolicy);
            }

            else if (IsNearlyExpired(license))
            {
                resultBuilder.AddWarningMessage(
                    InsightsLicenseFeature.LicenseFeatureId,
                    $"Your licence for '{license.Id.Value}' will expire on {validTo} (in {-expiredDaysAgo} {"day".Plural(expiredDaysAgo)}). You will be prevented from using features provided by the '{license.Id.Value}' feature. {SalesCallout}",
                    messagePolicy: LicenseMessagePolicy.InsightsLicensePolicy);
            }

            else if (JustExpired(license))
            {
                // During the grace period use is still allowed, and the message names ValidTo plus
                // GraceExpiryInDays as the day use will stop.
                resultBuilder.AddErrorMessageAndPreventActivities(
                    InsightsLicenseFeature.LicenseFeatureId,
                    $"Your licence for '{license.Id.Value}' expired on {validTo} ({expiredDaysAgo} {"day".Plural(expiredDaysAgo)} ago). You will be prevented from using features provided by the '{license.Id.Value}' feature on {license.ValidTo.PlusDays(GraceExpiryInDays).ToString("D", CultureInfo.InvariantCulture)}. {SalesCallout}",
                    messagePolicy: LicenseMessagePolicy.InsightsLicensePolicy);
            }
        }

        bool IsExpired(InsightsLicenseFeature license)
        {
            // Uses strictly greater: a ValidTo 2 days ago gives false, and 3 days ago gives true.
            return GetExpiredDaysAgo(license) > GraceExpiryInDays;
        }

        bool IsNearlyExpired(InsightsLicenseFeature license)
        {
            var expiredDaysAgo = GetExpiredDaysAgo(license);
            return expiredDaysAgo < 0 && expiredDaysAgo > -WarningInDays;
        }

        bool JustExpired(InsightsLicenseFeature license)
        {
            var expiredDaysAgo = GetExpiredDaysAgo(license);
            return expiredDaysAgo >= 0 && expiredDaysAgo <= GraceExpiryInDays;
        }

        int GetExpiredDaysAgo(InsightsLicenseFeature license)
        {
            // Negates the day count from today's UTC date to ValidTo, so a ValidTo 5 days ahead
            // gives -5 and yesterday gives 1.
            return -clock.NowUtcLocalDate().DaysUntil(license.ValidTo);
        }
    }
}
