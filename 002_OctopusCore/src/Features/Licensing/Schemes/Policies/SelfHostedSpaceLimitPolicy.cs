/*
 * Compares the number of spaces in use with the licence's space limit. Apply and
 * CanSafelyAddSpaces both get the limit from GetEffectiveSpaceLimit rather than reading it
 * straight from the key. This means keys without an explicit space limit still get one based on
 * their product. Apply maps the limit status to an error, warning, notice or info message.
 * CanSafelyAddSpaces checks a projected count before spaces are created.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

public class SelfHostedSpaceLimitPolicy : ILicensingPolicy
{
    readonly IRawSqlQueryExecutor queryExecutor;

    public SelfHostedSpaceLimitPolicy(IRawSqlQueryExecutor queryExecutor)
    {
        this.queryExecutor = queryExecutor;
    }

    public void Apply(LicenseCheckResultBuilder resultBuilder)
    {
        var licenseKey = resultBuilder.EffectiveLicenseKey;
        var limit = GetEffectiveSpaceLimit(licenseKey);
        var usage = SpaceLimitUsageCalculator.GetUsage(queryExecutor);

        // Only ExceedingLimit blocks activities. Reaching the limit exactly gives a warning and
        // nearing it gives a notice. Any status not listed here adds nothing.
        switch (limit.GetLimitStatus(usage))
        {
            case LimitStatus.ExceedingLimit:
                resultBuilder.AddLimitErrorAndPreventActivities(LicenseKey.CoreLicenseFeatureId, limit, usage,
                    $"Your license allows {limit.LicenseLimitDescription} {"space".Plural(limit.LicensedLimit)}. You currently have {usage} {"space".Plural(usage)}, which exceeds your license limit. Please reduce your usage to meet your license limit or modify your license.");
                break;
            case LimitStatus.InOverrun:
                resultBuilder.AddLimitWarning(LicenseKey.CoreLicenseFeatureId, limit, usage,
                    $"Your license allows {limit.LicenseLimitDescription} {"space".Plural(limit.LicensedLimit)}. You currently have {usage} {"space".Plural(usage)}, which exceeds your license limit. Please reduce your usage to meet your license limit or modify your license.");
                break;
            case LimitStatus.AtLimit:
                resultBuilder.AddLimitWarning(LicenseKey.CoreLicenseFeatureId, limit, usage,
                    "You've reached your license's " + limit.LicenseLimitDescription + "-space limit. To increase your space limit, modify your license.");
                break;
            case LimitStatus.AlmostAtLimit:
                resultBuilder.AddLimitNotice(LicenseKey.CoreLicenseFeatureId, limit, usage,
                    $"You're approaching your license's {limit.LicenseLimitDescription}-space limit. You currently have {usage} {"space".Plural(usage)}. To increase your space limit, modify your license.");
                break;
            case LimitStatus.UnderLimit:
                resultBuilder.AddLimitInfo(LicenseKey.CoreLicenseFeatureId, limit, usage,
                    $"Your license allows {limit.LicenseLimitDescription} {"space".Plural(limit.LicensedLimit)}. You currently have {usage} {"space".Plural(usage)}.");
                break;
        }
    }

    public bool CanSafelyAddSpaces(LicenseCheckResultBuilder resultBuilder, int numberOfSpacesToAdd)
    {
        var spacesLicenseLimit = GetEffectiveSpaceLimit(resultBuilder.EffectiveLicenseKey);
        // A null or unlimited limit allows any number of spaces without counting the existing
        // ones.
        if (spacesLicenseLimit is null || spacesLicenseLimit.IsUnlimited)
            return true;

        // The spaces about to be added are passed in, so the projected total is tested rather than
        // the current one.
        var usage = SpaceLimitUsageCalculator.GetUsage(queryExecutor, numberOfSpacesToAdd);
        return !spacesLicenseLimit.IsExceedingEffectiveLimit(usage);
    }

    /// <summary>
    /// The steps run in a fixed order. An empty key gets the empty limit, then a limit written in
    /// the licence wins, and only after that is a default picked from the key's best-guess product.
    /// Example: a trial key with no explicit space limit falls through to the third check and gets
    /// three spaces. Any product not named here gets one space.
    /// </summary>
    internal static SpacesLicenseLimit GetEffectiveSpaceLimit(LicenseKey licenseKey)
    {
        if (licenseKey.IsEmpty())
            return SpacesLicenseLimit.Empty;

        if (licenseKey.SpaceLimit.HasRawValueFromLicense)
            return licenseKey.SpaceLimit;

        if (licenseKey.In(LicenseKey.ProductBestGuess.SelfHostedStandardUnlimitedV4, LicenseKey.ProductBestGuess.SelfHostedHighAvailabilityV3, LicenseKey.ProductBestGuess.SelfHostedDataCenterV4))
            return SpacesLicenseLimit.Unlimited;

        if (licenseKey.In(LicenseKey.ProductBestGuess.Trial, LicenseKey.ProductBestGuess.SelfHostedStandardLimitedV4))
            return SpacesLicenseLimit.Three;

        return SpacesLicenseLimit.One;
    }
}
