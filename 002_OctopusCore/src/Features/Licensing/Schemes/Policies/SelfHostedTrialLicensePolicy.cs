/*
 * Licensing policy for self-hosted trial keys that compares today's UTC date with the key's
 * ValidTo date and records the result on the builder. Trials whose ValidFrom falls on or before a
 * fixed cutoff are downgraded to a Community Edition key once the grace period is over. Later
 * trials instead lose their key, and activities are prevented. Before that point, only a warning
 * or info message is added, chosen by the days remaining or elapsed.
 */
using System;
using System.Globalization;
using NodaTime;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Shared.Links;
using Octopus.Shared.Util;
using Octopus.Time;
using IClock = Octopus.Time.IClock;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class SelfHostedTrialLicensePolicy : ILicensingPolicy
    {
        /// <summary>
        /// The comparison with ValidFrom uses &lt;=, so a trial starting exactly on this date still
        /// gets the Community Edition fallback.
        /// </summary>
        public static readonly LocalDate NoMoreCommunityEditionForExpiredTrialsAfterThisDate = new LocalDate(2018, 3, 30);

        /// <summary>
        /// With a value of 5, a key that expired 5 days ago still gets the grace warning, and one
        /// that expired 6 days ago is downgraded or blocked.
        /// </summary>
        public const int GracePeriodInDays = 5;

        /// <summary>
        /// Appended to every message except the blocking error added after the grace period of a
        /// post-cutoff trial.
        /// </summary>
        public static readonly string Tips = "If you are ready to purchase a license, please visit " + OctoLink.Create("Purchase") +
                                             ". We want your trial to be successful! If you would like help from our team with your trial, please contact sales@vendor.example.";

        readonly IClock clock;

        public SelfHostedTrialLicensePolicy(IClock clock)
        {
            this.clock = clock;
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            if (!resultBuilder.EffectiveLicenseKey.IsSelfHostedTrial())
            {
                return;
            }

            var licenseKey = resultBuilder.EffectiveLicenseKey;
            // A trial key without ValidTo throws a plain Exception instead of being reported
            // through the builder.
            var validToDate = licenseKey.ValidTo ?? throw new Exception("This trial license key does not have the expected 'ValidTo' date.");
            // The branches below treat this as positive before ValidTo, zero on it and negative
            // after; for example, a ValidTo three days ago gives -3 here and a daysSinceExpiry of
            // 3.
            var daysUntilExpiry = clock.NowUtcLocalDate().DaysUntil(validToDate);
            var daysSinceExpiry = -daysUntilExpiry;
            var licenseCreatedBeforeTheCEWasReplacedWithTrials = licenseKey.ValidFrom <= NoMoreCommunityEditionForExpiredTrialsAfterThisDate;

            // Both branches run the same checks in the same order; they differ only in what
            // happens after the grace period and in their wording.
            if (licenseCreatedBeforeTheCEWasReplacedWithTrials)
            {
                // This check comes first so that a long-expired trial is downgraded rather than
                // warned; for example, 8 days past ValidTo gives 8 > 5, and a Community Edition
                // key is built from the trial key.
                if (daysSinceExpiry > GracePeriodInDays)
                {
                    var communityEditionLicense = LicenseKey.SelfHosted.CommunityEdition.Build(licenseKey);
                    
                    resultBuilder.SupersedeLicenseKey(communityEditionLicense);
                    resultBuilder.AddInfoMessage(LicenseKey.CoreLicenseFeatureId, $"Your trial license expired on {validToDate.ToString("D", CultureInfo.InvariantCulture)} ({daysSinceExpiry} {"day".Plural(daysSinceExpiry)} ago). You are now using the free Community Edition with its limitations. " + Tips);
                    return;
                }

                // Reached only with 1 to 5 days since expiry; the trial key stays in place and
                // only a warning is added.
                if (daysSinceExpiry > 0)
                {
                    resultBuilder.AddWarningMessage(LicenseKey.CoreLicenseFeatureId, $"Your trial license expired on {validToDate.ToString("D", CultureInfo.InvariantCulture)} ({daysSinceExpiry} {"day".Plural(daysSinceExpiry)} ago). We have given you a grace period of {GracePeriodInDays} extra {"day".Plural(GracePeriodInDays)}. Once this grace period expires you will be automatically transferred to the free Community Edition with its limitations. " + Tips);
                    return;
                }

                // On the expiry day itself, ValidTo equals today's UTC date, so daysSinceExpiry is
                // 0 and neither expired branch has run.
                if (daysUntilExpiry == 0)
                {
                    resultBuilder.AddWarningMessage(LicenseKey.CoreLicenseFeatureId, "Your trial license expires today! After today you will be automatically transferred to the free Community Edition with its limitations. " + Tips);
                    return;
                }

                // From 1 to 13 days left, a warning is added; for example, 10 days left warns,
                // while 14 or more falls through to the info message.
                if (daysUntilExpiry < 14)
                {
                    resultBuilder.AddWarningMessage(LicenseKey.CoreLicenseFeatureId, $"Your trial license will expire on {validToDate.ToString("D", CultureInfo.InvariantCulture)}, which is only {daysUntilExpiry} {"day".Plural(daysUntilExpiry)} away! Once your trial expires you will be automatically transferred to the free Community Edition with its limitations. " + Tips);
                    return;
                }

                resultBuilder.AddInfoMessage(LicenseKey.CoreLicenseFeatureId, $"Your trial license is valid until {validToDate.ToString("D", CultureInfo.InvariantCulture)}. You have {daysUntilExpiry} {"day".Plural(daysUntilExpiry)} remaining before it will revert to the free Community Edition with its limitations. " + Tips);
            }
            else
            {
                // These are the same thresholds, but a post-cutoff trial past its grace period has
                // its key superseded by LicenseKey.Empty and gets an error that prevents
                // activities.
                if (daysSinceExpiry > GracePeriodInDays)
                {
                    resultBuilder.SupersedeLicenseKey(LicenseKey.Empty);
                    resultBuilder.AddErrorMessageAndPreventActivities(LicenseKey.CoreLicenseFeatureId, $"Your trial license expired on {validToDate.ToString("D", CultureInfo.InvariantCulture)} ({daysSinceExpiry} {"day".Plural(daysSinceExpiry)} ago). You will be prevented from performing key activities, like creating and deploying releases. Please contact sales@vendor.example.");
                    return;
                }

                if (daysSinceExpiry > 0)
                {
                    resultBuilder.AddWarningMessage(LicenseKey.CoreLicenseFeatureId, $"Your trial license expired on {validToDate.ToString("D", CultureInfo.InvariantCulture)} ({daysSinceExpiry} {"day".Plural(daysSinceExpiry)} ago). We have given you a grace period of {GracePeriodInDays} extra {"day".Plural(GracePeriodInDays)}. Once this grace period expires you will be prevented performing key activities, like creating and deploying releases. " + Tips);
                    return;
                }

                if (daysUntilExpiry == 0)
                {
                    resultBuilder.AddWarningMessage(LicenseKey.CoreLicenseFeatureId, "Your trial license expires today! After today you will be prevented from performing key activities, like creating and deploying releases. " + Tips);
                    return;
                }

                // The same 14-day warning window as in the pre-cutoff branch, with wording about
                // blocked activities instead of the Community Edition.
                if (daysUntilExpiry < 14)
                {
                    resultBuilder.AddWarningMessage(LicenseKey.CoreLicenseFeatureId, $"Your trial license will expire on {validToDate.ToString("D", CultureInfo.InvariantCulture)}, which is only {daysUntilExpiry} {"day".Plural(daysUntilExpiry)} away! After this you will be prevented from performing key activities, like creating and deploying releases. " + Tips);
                    return;
                }

                resultBuilder.AddInfoMessage(LicenseKey.CoreLicenseFeatureId, $"Your trial license is valid until {validToDate.ToString("D", CultureInfo.InvariantCulture)}. You have {daysUntilExpiry} {"day".Plural(daysUntilExpiry)} remaining. " + Tips);
            }
        }
    }
}
