/*
 * Decides from today's date whether the audit-stream licence feature may be used and which licence
 * messages to show. Every check derives from GetExpiredDaysAgo, which is negative before ValidTo
 * and positive after it. A licence stays usable for GraceExpiryInDays after ValidTo. Apply picks
 * at most one message, testing expired, then nearly expired, then the grace window.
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

namespace Octopus.Core.Features.AuditStream.License
{
    public class AuditStreamLicensePolicy : ILicenseFeaturePolicy
    {
        /// <summary>
        /// Warning window: IsNearlyExpired covers 1 to 9 days before ValidTo; exactly 10 days
        /// before gets no message.
        /// </summary>
        public const int WarningInDays = 10;
        /// <summary>
        /// Days after ValidTo during which the feature still works: with 2, days 0, 1 and 2 after
        /// ValidTo are allowed and day 3 is expired.
        /// </summary>
        public const int GraceExpiryInDays = 2;
        
        private const string SalesCallout = "Please contact sales@vendor.example.";

        public static readonly string LicenseExpiredMessage = $"Your license does not include {AuditStreamLicenseFeature.LicenseFeatureId}. {SalesCallout}";
        
        private readonly IClock clock;
        
        public AuditStreamLicensePolicy(IClock clock)
        {
            this.clock = clock;
        }
        
        public LicenseFeatureId Id => AuditStreamLicenseFeature.LicenseFeatureId;

        public bool CanUseFeature(ILicenseFeature licenseFeature)
        {
            // Any other feature type, including null, counts as not usable.
            if (licenseFeature is not AuditStreamLicenseFeature license)
                return false;

            return !IsExpired(license);
        }

        public LicenseFeatureState GetFeatureState(ILicenseFeature licenseFeature)
        {
            if (licenseFeature is not AuditStreamLicenseFeature license)
                return LicenseFeatureState.CreateDoesNotHaveFeatureState();

            var daysAgo = GetExpiredDaysAgo(license);
            return IsExpired(license) 
                ? LicenseFeatureState.CreateExpiredState(daysAgo)
                : LicenseFeatureState.CreateLicencedState(-daysAgo);
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            // When the effective licence key has no such feature, Apply adds no message.
            var license = resultBuilder.EffectiveLicenseKey.GetFeature<AuditStreamLicenseFeature>();
            if (license is null)
                return;

            var daysAgo = GetExpiredDaysAgo(license);
            
            // The "D" pattern with invariant culture keeps the date text the same whatever the
            // server culture.
            var validTo = license.ValidTo.ToString("D", CultureInfo.InvariantCulture);

            // The expired case is tested first, and each case returns, so only one message is ever
            // added.
            if (IsExpired(license))
            {
                resultBuilder.AddErrorMessageAndPreventActivities(
                    AuditStreamLicenseFeature.LicenseFeatureId,
                    $"Your licence for '{license.Id.Value}' expired on {validTo} ({daysAgo} {"day".Plural(daysAgo)} ago). " +
                    $"You will be prevented from using features provided by the '{license.Id.Value}' feature. {SalesCallout}",
                    messagePolicy: LicenseMessagePolicy.AuditStreamPolicy
                );
                return;
            }

            if (IsNearlyExpired(license))
            {
                resultBuilder.AddWarningMessage(
                    AuditStreamLicenseFeature.LicenseFeatureId,
                    $"Your licence for '{license.Id.Value}' will expire on {validTo} (in {-daysAgo} {"day".Plural(-daysAgo)}). " +
                    $"You will be prevented from using features provided by the '{license.Id.Value}' feature. {SalesCallout}",
                    messagePolicy: LicenseMessagePolicy.AuditStreamPolicy
                );
                return;
            }
            
            // Even in grace it is reported as an error, but IsExpired is still false, so
            // CanUseFeature keeps returning true.
            if (JustExpired(license))
            {
                resultBuilder.AddErrorMessageAndPreventActivities(
                    AuditStreamLicenseFeature.LicenseFeatureId,
                    $"Your licence for '{license.Id.Value}' expired on {validTo} ({daysAgo} {"day".Plural(daysAgo)} ago). " +
                    $"You will be prevented from using features provided by the '{license.Id.Value}' feature on {license.ValidTo.PlusDays(GraceExpiryInDays).ToString("D", CultureInfo.InvariantCulture)}. {SalesCallout}",
                    messagePolicy: LicenseMessagePolicy.AuditStreamPolicy
                );
            }
        }
        
        bool IsExpired(AuditStreamLicenseFeature license) => GetExpiredDaysAgo(license) > GraceExpiryInDays;
        bool IsNearlyExpired(AuditStreamLicenseFeature license)
        {
            var daysAgo = GetExpiredDaysAgo(license);
            return daysAgo < 0 && daysAgo > -WarningInDays;
        }
        bool JustExpired(AuditStreamLicenseFeature license)
        {
            var daysAgo = GetExpiredDaysAgo(license);
            return daysAgo >= 0 && daysAgo <= GraceExpiryInDays;
        }

        /// <summary>
        /// Negating DaysUntil makes the value positive once ValidTo has passed. A date 3 days ahead
        /// gives -3 (nearly expired); 2 days past gives 2 (grace); 3 days past gives 3, which is
        /// more than 2 and so expired.
        /// </summary>
        int GetExpiredDaysAgo(AuditStreamLicenseFeature license) => -clock.NowUtcLocalDate().DaysUntil(license.ValidTo);
    }
}
