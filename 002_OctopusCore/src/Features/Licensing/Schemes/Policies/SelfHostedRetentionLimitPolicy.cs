/*
 * Enforces the licence's maximum retention period. Apply blocks activities when any stored
 * retention policy breaks the limit. The three CanSafelySet methods check a single proposed policy
 * or package period before it is saved. All three pass through one generic validator, which leaves
 * the actual comparison to RetentionUsageLimitCalculator.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Retention;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

internal class SelfHostedRetentionLimitPolicy : ILicensingPolicy
{
    readonly IRawSqlQueryExecutor queryExecutor;

    public SelfHostedRetentionLimitPolicy(IRawSqlQueryExecutor queryExecutor)
    {
        this.queryExecutor = queryExecutor;
    }

    public void Apply(LicenseCheckResultBuilder resultBuilder)
    {
        var retentionLimit = resultBuilder.EffectiveLicenseKey.RetentionLimit;
        var exceedingLimit = RetentionUsageLimitCalculator.HasNonCompliantRetentionPolicies(queryExecutor, retentionLimit);

        if (exceedingLimit)
        {
            var message = "Your license allows maximum retention policies of " + retentionLimit.LicenseLimitDescription + " days. You currently have retention policies which exceed this limit.";
            // Usage is passed as 0 because the check only tells whether a breach exists; it does
            // not count how many policies break the limit.
            resultBuilder.AddLimitErrorAndPreventActivities(LicenseKey.CoreLicenseFeatureId, retentionLimit, 0, message);
        }
    }

    public LicenseValidationResult CanSafelySetReleaseRetentionPolicy(LicenseCheckResultBuilder resultBuilder, ReleaseRetentionPolicy retentionPolicy)
    {
        return ValidateRetentionPolicy(resultBuilder, retentionPolicy);
    }

    public LicenseValidationResult CanSafelySetDefaultReleaseRetentionPolicy(LicenseCheckResultBuilder resultBuilder, SpaceDefaultLifecycleReleaseRetentionPolicy retentionPolicy)
    {
        return ValidateRetentionPolicy(resultBuilder, retentionPolicy);
    }

    public LicenseValidationResult CanSafelySetPackageRetentionPolicy(LicenseCheckResultBuilder resultBuilder, int? retentionPeriod)
    {
        return ValidateRetentionPolicy(resultBuilder, retentionPeriod);
    }

    /// <summary>
    /// The generic parameter lets release policies, space default policies and nullable package
    /// periods share one path. The calculator is always asked with compareExactValue set to true.
    /// </summary>
    LicenseValidationResult ValidateRetentionPolicy<T>(LicenseCheckResultBuilder resultBuilder, T retentionPolicy)
    {
        var retentionLimit = resultBuilder.EffectiveLicenseKey.RetentionLimit;
        if (RetentionUsageLimitCalculator.IsNonCompliant(retentionPolicy, retentionLimit, compareExactValue: true))
            return Invalid(retentionLimit);
        return LicenseValidationResult.Valid;
    }

    /// <summary>
    /// The failure text is built from the limit's description alone and does not mention the
    /// proposed value.
    /// </summary>
    LicenseValidationResult Invalid(RetentionLicenseLimit limit) => LicenseValidationResult.Invalid("Your license allows maximum retention policies of " + limit.LicenseLimitDescription + " days.");
}
