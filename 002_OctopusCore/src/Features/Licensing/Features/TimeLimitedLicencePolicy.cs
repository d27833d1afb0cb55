/*
 * Turns the ValidTo date of a time-limited licence feature into licence-check messages and a
 * can-use answer, measured against the injected clock's current UTC date. Apply finds the feature
 * for the subclass's Id on the effective key and adds at most one message, chosen by the day count
 * from GetExpiredDaysAgo. A count from -9 to -1 gives a warning. A count from 0 to 2 gives an
 * error naming a later cut-off date. Above 2 gives a plain expired error. CanUseFeature uses the
 * same count, so it stays true through the 0 to 2 window.
 */
using System.Globalization;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.Schemes.Policies;
using Octopus.Core.Util;
using Octopus.Core.Extensions;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Core.Features.Licensing.Features
{
    public abstract class TimeLimitedLicencePolicy: ILicenseFeaturePolicy
    {
        /// <summary>
        /// Warnings need a count strictly above -WarningInDays, so with 10 the first warning comes
        /// at -9, and -10 adds nothing.
        /// </summary>
        public const int WarningInDays = 10;
        /// <summary>
        /// Counts from 0 up to GraceExpiryInDays inclusive form the grace window; IsExpired only
        /// holds from 3.
        /// </summary>
        public const int GraceExpiryInDays = 2;

        private const string SalesCallout = "Please contact sales@licensing.example.";

        private readonly IClock clock;
        private readonly string displayName;

        public TimeLimitedLicencePolicy(IClock clock, string displayName)
        {
            this.clock = clock;
            this.displayName = displayName;
        }
        public abstract LicenseFeatureId Id { get; }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            // A type pattern never matches null, so a key without this feature, or with a feature
            // of another type, returns with no message.
            if (resultBuilder.EffectiveLicenseKey.GetFeature(Id) is not TimeLimitedLicenseFeature license)
                return;

            var expiredDaysAgo = GetExpiredDaysAgo(license);

            // Invariant culture keeps the long date text the same whatever culture the server runs
            // under.
            var formattedValidTo = license.ValidTo.ToString("D", CultureInfo.InvariantCulture);

            // The three day ranges do not overlap, and counts of -10 or less match no branch, so
            // nothing is reported that far ahead.
            if (IsExpired(license))
            {
                resultBuilder.AddErrorMessageAndPreventActivities(license.Id,
                    $"Your licence for '{displayName}' expired on {formattedValidTo} ({expiredDaysAgo} {"day".Plural(expiredDaysAgo)} ago). You will be prevented from using features provided by the '{displayName}' feature. {SalesCallout}", messagePolicy: LicenseMessagePolicy.TimeLimitedPolicy);
            }
            else if (IsNearlyExpired(license))
            {
                resultBuilder.AddWarningMessage(license.Id,
                    $"Your licence for '{displayName}' will expire on {formattedValidTo} (in {-expiredDaysAgo} {"day".Plural(expiredDaysAgo)}). You will be prevented from using features provided by the '{displayName}' feature. {SalesCallout}", messagePolicy: LicenseMessagePolicy.TimeLimitedPolicy);
            }
            else if (JustExpired(license))
            {
                // The named cut-off date is ValidTo plus GraceExpiryInDays, so for
                // GraceExpiryInDays of 2 it is two days after ValidTo.
                resultBuilder.AddErrorMessageAndPreventActivities(license.Id,
                    $"Your licence for '{displayName}' expired on {formattedValidTo} ({expiredDaysAgo} {"day".Plural(expiredDaysAgo)} ago). You will be prevented from using features provided by the '{displayName}' feature on {license.ValidTo.PlusDays(GraceExpiryInDays).ToString("D", CultureInfo.InvariantCulture)}. {SalesCallout}", messagePolicy: LicenseMessagePolicy.TimeLimitedPolicy);
            }
        }

        public bool CanUseFeature(ILicenseFeature licenseFeature)
        {
            // Any feature that is not a TimeLimitedLicenseFeature is refused.
            return licenseFeature is TimeLimitedLicenseFeature trialLicenseFeature ? !IsExpired(trialLicenseFeature) : false;
        }

        private bool IsExpired(TimeLimitedLicenseFeature license)
            => GetExpiredDaysAgo(license) > GraceExpiryInDays;

        private bool IsNearlyExpired(TimeLimitedLicenseFeature license)
        {
            var expiredDaysAgo = GetExpiredDaysAgo(license);
            return expiredDaysAgo < 0 && expiredDaysAgo > -WarningInDays;
        }

        private bool JustExpired(TimeLimitedLicenseFeature license)
        {
            var expiredDaysAgo = GetExpiredDaysAgo(license);
            return expiredDaysAgo >= 0 && expiredDaysAgo <= GraceExpiryInDays;
        }

        /// <summary>
        /// Negates DaysUntil from today's date on the clock to ValidTo, so the checks above read
        /// positive counts as days past ValidTo; a DaysUntil result of 4 gives -4, which falls in
        /// the warning range.
        /// </summary>
        private int GetExpiredDaysAgo(TimeLimitedLicenseFeature license) => -clock.NowUtcLocalDate().DaysUntil(license.ValidTo);
    }
}
