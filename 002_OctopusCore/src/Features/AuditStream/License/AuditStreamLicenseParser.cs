/*
 * Turns a licence feature element back into an AuditStreamLicenseFeature by reading its ValidTo
 * child; this is the inverse of ToXml.
 */
using System;
using System.Xml.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.AuditStream.License
{
    public class AuditStreamLicenseParser : ILicenseFeatureParser
    {
        public LicenseFeatureId Id => AuditStreamLicenseFeature.LicenseFeatureId;

        public ILicenseFeature TryParse(XElement feature)
        {
            var validto = feature.Element("ValidTo");
            // Despite the method name, a missing or blank ValidTo throws ArgumentException instead
            // of returning null.
            if (validto == null || String.IsNullOrWhiteSpace(validto.Value))
                throw new ArgumentException($"The license file does not contain the required field: ValidTo");

            return AuditStreamLicenseFeature.Create(validto.Value.FromShortFormat());
        }
    }
}
