/*
 * Time-limited license policy for compliance policies, keyed by the same feature id as the feature
 * and parser, passing the clock and the display name "Compliance Policies" to the base class.
 */
using Octopus.Core.Features.Licensing.Features;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Time;

namespace Octopus.Core.Features.CompliancePolicies;

public class CompliancePoliciesLicensePolicy : TimeLimitedLicencePolicy
{
    /// <summary>
    /// Thrown by CompliancePoliciesLicenseChecker.CheckAndThrow when the feature is not licensed.
    /// </summary>
    public static readonly string LicenseFeatureMissingMessage = "Compliance Policies are only available on the Enterprise tier — contact sales@vendor.example to learn more.";

    public CompliancePoliciesLicensePolicy(IClock clock) : base(clock, "Compliance Policies")
    {
    }

    public override LicenseFeatureId Id => CompliancePoliciesLicenseFeature.LicenseFeatureId;
}
