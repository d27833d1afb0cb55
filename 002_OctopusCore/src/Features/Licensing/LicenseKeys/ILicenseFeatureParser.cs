/*
 * Turns an XML feature element into a license feature for its id. The result may be null.
 */
using System.Xml.Linq;
using JetBrains.Annotations;

namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public interface ILicenseFeatureParser
    {
        LicenseFeatureId Id { get; }
        ILicenseFeature? TryParse(XElement feature);
    }
}
