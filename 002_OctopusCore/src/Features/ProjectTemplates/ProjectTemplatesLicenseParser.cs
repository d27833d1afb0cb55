/*
 * Turns a license feature XML element into a project templates feature, reading its valid-to date
 * through the base class's ExtractValidTo.
 */
using System.Xml.Linq;
using Octopus.Core.Features.Licensing.Features;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.ProjectTemplates;

public class ProjectTemplatesLicenseParser : TimeLimitedLicenseParser
{
    public override LicenseFeatureId Id => ProjectTemplatesLicenseFeature.LicenseFeatureId;
    public override ILicenseFeature TryParse(XElement feature) => ProjectTemplatesLicenseFeature.Create(ExtractValidTo(feature));
}
