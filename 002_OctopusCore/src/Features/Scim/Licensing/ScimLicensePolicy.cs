/*
 * License policy for SCIM that leaves the time-limited checks to its base class, passing in the
 * clock and the feature's display name.
 */
using Octopus.Core.Features.Licensing.Features;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Time;

namespace Octopus.Core.Features.Scim.Licensing;

public class ScimLicensePolicy : TimeLimitedLicencePolicy
{
    public ScimLicensePolicy(IClock clock)
        : base(clock, ScimLicenseFeature.DisplayName)
    {
    }

    public override LicenseFeatureId Id => ScimLicenseFeature.LicenseFeatureId;
}
