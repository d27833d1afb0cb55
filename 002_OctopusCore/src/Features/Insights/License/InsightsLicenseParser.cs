/*
 * Reads the Insights feature from its license XML element, using the same feature id as
 * InsightsLicenseFeature.
 */
using System;
using System.Xml.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Insights.License
{
    public class InsightsLicenseParser : ILicenseFeatureParser
    {
        public LicenseFeatureId Id => InsightsLicenseFeature.LicenseFeatureId;
        public ILicenseFeature TryParse(XElement feature)
        {
            var validToElement = feature.Element("ValidTo");
            // A missing, empty or whitespace-only ValidTo throws ArgumentException instead of
            // producing a feature, so every parsed feature has a date.
            if (validToElement == null || string.IsNullOrWhiteSpace(validToElement.Value))
                throw new ArgumentException("The license file does not contain the required field: ValidTo");
            return InsightsLicenseFeature.Create(validToElement.Value.FromShortFormat());
        }
    }
}
