/*
 * Ties the global deployment freeze feature id to the base time-limited policy, which gets the
 * clock and a display name. It also holds the message shown when a license lacks the feature.
 */
using Octopus.Core.Features.Licensing.Features;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Time;

namespace Octopus.Core.Features.DeploymentFreezes;

public class GlobalDeploymentFreezeLicensePolicy : TimeLimitedLicencePolicy
{
    /// <summary>
    /// Built once, when the type initialises, with the feature id's text embedded in it.
    /// </summary>
    public static readonly string LicenseFeatureMissingMessage = $"Your license does not include {GlobalDeploymentFreezeLicenseFeature.GlobalDeploymentFreezeLicenseFeatureId}. Please contact sales@vendor.example.";

    public GlobalDeploymentFreezeLicensePolicy(IClock clock) : base(clock, "Global Deployment Freeze")
    {
    }

    public override LicenseFeatureId Id => GlobalDeploymentFreezeLicenseFeature.GlobalDeploymentFreezeLicenseFeatureId;
}
