/*
 * License feature for project templates, identified by the same id that the parser and the policy
 * use; Create builds one valid until the given date.
 */
using NodaTime;
using Octopus.Core.Features.Licensing.Features;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.ProjectTemplates;

public class ProjectTemplatesLicenseFeature : TimeLimitedLicenseFeature
{
    public static readonly LicenseFeatureId LicenseFeatureId = new("ProjectTemplates");
    public override LicenseFeatureId Id => LicenseFeatureId;
    public static ProjectTemplatesLicenseFeature Create(LocalDate validTo) => new() { ValidTo = validTo };
}
