/*
 * Represents the Insights feature inside a license key and holds only the last date it is valid.
 * It writes itself to XML as an element named by the feature id, with a ValidTo child.
 */
using System.Xml.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Insights.License
{
    public class InsightsLicenseFeature : ILicenseFeature
    {
        public static readonly LicenseFeatureId LicenseFeatureId = new("Insights");
        public LicenseFeatureId Id => LicenseFeatureId;

        public static InsightsLicenseFeature Create(NodaTime.LocalDate validTo)
        {
            return new InsightsLicenseFeature
                   {
                       ValidTo = validTo
                   };
        }

        public NodaTime.LocalDate ValidTo { get; set; }

        public XElement ToXml()
        {
            var element = new XElement(Id.Value);
            // Written with ToShortFormat so that InsightsLicenseParser can read it back with
            // FromShortFormat.
            element.Add(new XElement("ValidTo", ValidTo.ToShortFormat()));
            return element;
        }
    }
}
