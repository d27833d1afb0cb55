/*
 * Defines the SCIM license feature, a time-limited license feature with the fixed id "Scim" and a
 * factory that sets its expiry date.
 */
using NodaTime;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.Features;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Scim.Licensing
{
    public class ScimLicenseFeature : TimeLimitedLicenseFeature
    {
        public static readonly LicenseFeatureId LicenseFeatureId = new LicenseFeatureId("Scim");
        public static readonly string DisplayName = "System for Cross-domain Identity Management";
        public override LicenseFeatureId Id => LicenseFeatureId;

        /// <summary>
        /// Create sets only ValidTo; every instance reports the same shared static id.
        /// </summary>
        public static ScimLicenseFeature Create(LocalDate validTo)
        {
            return new ScimLicenseFeature { ValidTo = validTo };
        }
    }
}
