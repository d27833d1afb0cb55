/*
 * Defines the time-limited license feature for global deployment freezes, under a fixed feature
 * id. Create builds one that is valid until the given date.
 */
using Octopus.Core.Features.Licensing.Features;
using Octopus.Core.Features.Licensing.LicenseKeys;
using NodaTime;

namespace Octopus.Core.Features.DeploymentFreezes;

public class GlobalDeploymentFreezeLicenseFeature : TimeLimitedLicenseFeature
{
    /// <summary>
    /// The parser, the policy and the checker all use this id, so the feature, its parsing and its
    /// policy line up.
    /// </summary>
    public static readonly LicenseFeatureId GlobalDeploymentFreezeLicenseFeatureId = new LicenseFeatureId("GlobalDeploymentFreeze");

    public override LicenseFeatureId Id => GlobalDeploymentFreezeLicenseFeatureId;

    public static GlobalDeploymentFreezeLicenseFeature Create(LocalDate validTo)
    {
        return new GlobalDeploymentFreezeLicenseFeature
        {
            ValidTo = validTo
        };
    }
}
