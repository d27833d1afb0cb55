/*
 * Base for parsers of time-limited features: subclasses implement TryParse and can call
 * ExtractValidTo, which throws ArgumentException when the ValidTo child is absent, empty or
 * whitespace, and otherwise converts its text with FromShortFormat.
 */
using System;
using System.Xml.Linq;
using NodaTime;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Extensions;

namespace Octopus.Core.Features.Licensing.Features
{
    public abstract class TimeLimitedLicenseParser : ILicenseFeatureParser
    {
        public abstract LicenseFeatureId Id { get; }
        protected LocalDate ExtractValidTo(XElement feature)
        {
            var validToElement = feature.Element("ValidTo");
            if (validToElement == null || string.IsNullOrWhiteSpace(validToElement.Value))
                throw new ArgumentException("The license file does not contain the required field: ValidTo");

            return validToElement.Value.FromShortFormat();
        }

        public abstract ILicenseFeature? TryParse(XElement feature);
    }
}
