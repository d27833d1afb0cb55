/*
 * Turns a license feature XML element into a CompliancePoliciesLicenseFeature, reading its expiry
 * with the base class's ExtractValidTo and matching on the shared "Policies" feature id.
 */
using System.Xml.Linq;
using Octopus.Core.Features.Licensing.Features;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.CompliancePolicies;

public class CompliancePoliciesLicenseParser : TimeLimitedLicenseParser
{
    public override LicenseFeatureId Id => CompliancePoliciesLicenseFeature.LicenseFeatureId;
    public override ILicenseFeature TryParse(XElement feature)
    {
        return CompliancePoliciesLicenseFeature.Create(ExtractValidTo(feature));
    }
}
