/*
 * Reports the state of a subscription licence against its effective end date, and blocks
 * activities as soon as it has expired. Apply ignores every other licence kind. It counts whole
 * days from today's UTC date to the end date and picks one message from a ladder of thresholds.
 * Unlike the Starter policy, there is no grace period.
 */
using System.Globalization;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Shared.Links;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

public class SelfHostedSubscriptionExpiryPolicy : ILicensingPolicy
{
    /// <summary>
    /// Built once when the type is first used, and appended to every message this policy adds.
    /// </summary>
    private static readonly string MoreInformationMessage = $"Please visit {OctoLink.Create("ServerSubscription")} for more information.";

    private const string ThingsThatWillBeDisrupted = "key activities, like creating and deploying releases";

    readonly IClock clock;

    public SelfHostedSubscriptionExpiryPolicy(IClock clock)
    {
        this.clock = clock;
    }

    public void Apply(LicenseCheckResultBuilder resultBuilder)
    {
        if (resultBuilder.EffectiveLicenseKey.Kind != LicenseKey.LicenseKind.Subscription)
            return;

        var expiryDate = resultBuilder.EffectiveLicenseKey.EffectiveEndDate;
        var daysUntilExpiry = clock.NowUtcLocalDate().DaysUntil(expiryDate);
        var daysAgoExpired = -daysUntilExpiry;
        // Any positive count blocks activities. For example, an end date of yesterday gives
        // daysUntilExpiry of -1, daysAgoExpired of 1, and an error.
        if (daysAgoExpired > 0)
        {
            resultBuilder.AddErrorMessageAndPreventActivities(
                LicenseKey.CoreLicenseFeatureId,
                $"Your CalvaDor subscription expired on {expiryDate.ToString("D", CultureInfo.InvariantCulture)} ({daysAgoExpired} {"day".Plural(daysAgoExpired)} ago) and has not been renewed. You will be prevented from performing {ThingsThatWillBeDisrupted}. {MoreInformationMessage}",
                messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
        }
        else if (daysUntilExpiry == 0)
        {
            // The end date itself still only warns. This warning passes an extra true argument
            // that the 30-day and 60-day warnings do not pass.
            resultBuilder.AddWarningMessage(
                LicenseKey.CoreLicenseFeatureId,
                $"Your CalvaDor subscription expires today. Please renew and update your license to avoid disruption to key activities, like creating and deploying releases. {MoreInformationMessage}",
                true,
                messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
        }
        else if (daysUntilExpiry <= 30)
        {
            // Covers 1 to 30 days left. For example, 45 days left skips this branch and is caught
            // by the 60-day check below.
            resultBuilder.AddWarningMessage(
                LicenseKey.CoreLicenseFeatureId,
                $"Your CalvaDor subscription expires in {daysUntilExpiry} {"day".Plural(daysUntilExpiry)}. To prevent disruption to {ThingsThatWillBeDisrupted}, please renew your license and apply it before your current license expires on {expiryDate.ToString("D", CultureInfo.InvariantCulture)}. {MoreInformationMessage}",
                messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
        }
        else if (daysUntilExpiry <= 60)
        {
            // Covers 31 to 60 days left.
            resultBuilder.AddWarningMessage(
                LicenseKey.CoreLicenseFeatureId,
                $"Your CalvaDor subscription expires in {daysUntilExpiry} {"day".Plural(daysUntilExpiry)}, and should be renewed and updated before {expiryDate.ToString("D", CultureInfo.InvariantCulture)}. {MoreInformationMessage}",
                messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
        }
        else
        {
            // Beyond 60 days, only an info message is added.
            resultBuilder.AddInfoMessage(
                LicenseKey.CoreLicenseFeatureId,
                $"Your CalvaDor subscription is valid until {expiryDate.ToString("D", CultureInfo.InvariantCulture)} ({daysUntilExpiry} {"day".Plural(daysUntilExpiry)} away). {MoreInformationMessage}",
                messagePolicy: LicenseMessagePolicy.LicensePeriodPolicy);
        }
    }
}
