/*
 * Holds the audit-stream licence feature as a single expiry date and writes it to XML. The output
 * is an element named after the feature id with a ValidTo child in short date format, which the
 * parser reads back.
 */
using System.Xml.Linq;
using NodaTime;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.AuditStream.License
{
    public class AuditStreamLicenseFeature : ILicenseFeature
    {
        public static readonly LicenseFeatureId LicenseFeatureId = new("AuditLogFeeds");

        public static AuditStreamLicenseFeature Create(LocalDate validTo) => new()
        {
            ValidTo = validTo
        };

        /// <summary>
        /// Private setter: only Create assigns the date.
        /// </summary>
        public LocalDate ValidTo { get; private set; }

        public LicenseFeatureId Id => LicenseFeatureId;

        public XElement ToXml()
        {
            var feature = new XElement(Id.Value);
            feature.Add(new XElement("ValidTo", ValidTo.ToShortFormat()));
            
            return feature;
        }
    }
}
