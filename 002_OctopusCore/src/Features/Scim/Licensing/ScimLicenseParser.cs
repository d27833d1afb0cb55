/*
 * Reads the SCIM feature element from a license key's XML into a license feature, taking its
 * expiry from the base parser's valid-to extraction.
 */
using System.Xml.Linq;
using Octopus.Core.Features.Licensing.Features;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Scim.Licensing;

public class ScimLicenseParser : TimeLimitedLicenseParser
{
    public override LicenseFeatureId Id => ScimLicenseFeature.LicenseFeatureId;

    public override ILicenseFeature? TryParse(XElement feature)
    {
        return ScimLicenseFeature.Create(ExtractValidTo(feature));
    }
}
