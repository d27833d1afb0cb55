/*
 * Turns a license's feature XML element into a GlobalDeploymentFreezeLicenseFeature, using the
 * base class's ExtractValidTo to read the expiry date. The parser is matched to the element
 * through the shared feature id.
 */
using System.Xml.Linq;
using Octopus.Core.Features.Licensing.Features;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.DeploymentFreezes;

public class GlobalDeploymentFreezeLicenseParser : TimeLimitedLicenseParser
{
    public override LicenseFeatureId Id => GlobalDeploymentFreezeLicenseFeature.GlobalDeploymentFreezeLicenseFeatureId;

    public override ILicenseFeature TryParse(XElement feature)
    {
        return GlobalDeploymentFreezeLicenseFeature.Create(ExtractValidTo(feature));
    }
}
