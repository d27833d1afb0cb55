/*
 * Time-limited license policy for project templates, keyed by the shared feature id and given a
 * clock and the display name "Project Templates".
 */
using Octopus.Core.Features.Licensing.Features;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Time;

namespace Octopus.Core.Features.ProjectTemplates;

public class ProjectTemplatesLicensePolicy : TimeLimitedLicencePolicy
{
    /// <summary>
    /// Message used by ProjectTemplatesLicenseChecker when the feature is not licensed.
    /// </summary>
    public static readonly string LicenseFeatureMissingMessage = "Project Templates are only available on the Enterprise tier — contact sales@vendor.example to learn more.";
    public ProjectTemplatesLicensePolicy(IClock clock) : base(clock, "Project Templates")
    {
    }

    public override LicenseFeatureId Id => ProjectTemplatesLicenseFeature.LicenseFeatureId;
}
