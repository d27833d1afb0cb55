/*
 * Reports how close a Starter licence is to its end date, and blocks activities once it has been
 * expired for longer than a grace period. Apply returns at once for any other licence kind. It
 * counts whole days from today's UTC date to the effective end date. It then walks a ladder of
 * thresholds, from a blocking error through several warnings to a plain info message.
 */
using System.Globalization;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Shared.Links;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

public class SelfHostedStarterExpiryPolicy : ILicensingPolicy
{
    /// <summary>
    /// This field is public, so other code can read the same grace length. Changing it moves the
    /// day on which activities become blocked.
    /// </summary>
    public static readonly int GracePeriodInDays = 14;
    static readonly string HowToRenewMessage = "You can renew this license for free by logging-in to your account at licensing-portal.example. For more information please visit " + OctoLink.Create("StarterRenewal") + ".";

    const string ThingsThatWillBeDisrupted = "key activities, like creating and deploying releases";

    readonly IClock clock;

    public SelfHostedStarterExpiryPolicy(IClock clock)
    {
        this.clock = clock;
    }

    public void Apply(LicenseCheckResultBuilder resultBuilder)
    {
        if (resultBuilder.EffectiveLicenseKey.Kind != LicenseKey.LicenseKind.Starter)
            return;

        var expiryDate = resultBuilder.EffectiveLicenseKey.EffectiveEndDate;
        // The count is negative once the end date has passed, so daysAgoExpired is positive only
        // for an expired licence.
        var daysUntilExpiry = clock.NowUtcLocalDate().DaysUntil(expiryDate);
        var daysAgoExpired = -daysUntilExpiry;
        // Example with the 14-day grace period: an end date 15 days ago gives daysAgoExpired of 15
        // and blocks activities. An end date 10 days ago gives 10 and only warns.
        if (daysAgoExpired > GracePeriodInDays)
        {
            resultBuilder.AddErrorMessageAndPreventActivities(
                LicenseKey.CoreLicenseFeatureId,
                $"Your CalvaDor: Starter license expired on {expiryDate.ToString("D", CultureInfo.InvariantCulture)} ({daysAgoExpired} {"day".Plural(daysAgoExpired)} ago) and has not been renewed. You will be prevented from performing {ThingsThatWillBeDisrupted}. {HowToRenewMessage}",
                messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
        }
        else if (daysAgoExpired > 0)
        {
            // The grace-period and expires-today warnings pass an extra true argument that the
            // 30-day and 60-day warnings do not pass.
            resultBuilder.AddWarningMessage(
                LicenseKey.CoreLicenseFeatureId,
                $"Your CalvaDor: Starter license expired on {expiryDate.ToString("D", CultureInfo.InvariantCulture)} ({daysAgoExpired} {"day".Plural(daysAgoExpired)} ago) and has not been renewed. We have given you a grace period of {GracePeriodInDays} extra {"day".Plural(GracePeriodInDays)}. Once this grace period expires you will be prevented performing {ThingsThatWillBeDisrupted}. {HowToRenewMessage}",
                true,
                messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
        }
        else if (daysUntilExpiry == 0)
        {
            resultBuilder.AddWarningMessage(
                LicenseKey.CoreLicenseFeatureId,
                $"Your CalvaDor: Starter license expires today. Please renew and update your license to avoid disruption to key activities, like creating and deploying releases. {HowToRenewMessage}",
                true,
                messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
        }
        else if (daysUntilExpiry <= 30)
        {
            // Reached for 1 to 30 days remaining, since zero and negative counts were handled
            // above. Counts of 31 to 60 days fall to the next branch.
            resultBuilder.AddWarningMessage(
                LicenseKey.CoreLicenseFeatureId,
                $"Your CalvaDor: Starter license expires in {daysUntilExpiry} {"day".Plural(daysUntilExpiry)}. To prevent disruption to {ThingsThatWillBeDisrupted}, please renew your license and apply it before your current license expires on {expiryDate.ToString("D", CultureInfo.InvariantCulture)}. {HowToRenewMessage}",
                messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
        }
        else if (daysUntilExpiry <= 60)
        {
            resultBuilder.AddWarningMessage(
                LicenseKey.CoreLicenseFeatureId,
                $"Your CalvaDor: Starter license expires in {daysUntilExpiry} {"day".Plural(daysUntilExpiry)}, and should be renewed and updated before {expiryDate.ToString("D", CultureInfo.InvariantCulture)}. {HowToRenewMessage}",
                messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
        }
        else
        {
            // More than 60 days left gives only an info message, which still includes the renewal
            // text.
            resultBuilder.AddInfoMessage(
                LicenseKey.CoreLicenseFeatureId,
                $"Your CalvaDor: Starter license is valid until {expiryDate.ToString("D", CultureInfo.InvariantCulture)} ({daysUntilExpiry} {"day".Plural(daysUntilExpiry)} away). {HowToRenewMessage}",
                messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
        }
    }
}
