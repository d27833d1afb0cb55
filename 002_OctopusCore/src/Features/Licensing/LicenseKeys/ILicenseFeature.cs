/*
 * A license feature has an id and writes itself out as XML.
 */
using JetBrains.Annotations;
using System.Xml.Linq;

namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public interface ILicenseFeature
    {
        LicenseFeatureId Id { get; }
        XElement ToXml();
    }
}
