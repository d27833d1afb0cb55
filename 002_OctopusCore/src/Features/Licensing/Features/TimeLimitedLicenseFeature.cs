/*
 * Base for licence features that expire on a date; ToXml writes an element named by the feature id
 * with a ValidTo child in short format, the child that TimeLimitedLicenseParser.ExtractValidTo
 * reads.
 */
using System.Xml.Linq;
using NodaTime;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Util;
using Octopus.Core.Extensions;

namespace Octopus.Core.Features.Licensing.Features
{
    public abstract class TimeLimitedLicenseFeature: ILicenseFeature
    {
        public abstract LicenseFeatureId Id { get; }
        public LocalDate ValidTo { get; protected set; }

        public XElement ToXml()
        {
            var element = new XElement(Id.Value);
            element.Add(new XElement("ValidTo", ValidTo.ToShortFormat()));
            return element;
        }
    }
}
