/*
 * Message-contract resource reporting license usage per space and per limit, alongside a boolean
 * flag.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class LicenseUsageResource : Resource
    {
        public bool IsPtm { get; set; }

        /// <summary>
        /// Both arrays start empty, never null.
        /// </summary>
        public SpaceLicenseUsageResource[] SpacesUsage { get; set; } = Array.Empty<SpaceLicenseUsageResource>();

        public LicenseLimitUsageResource[] Limits { get; set; } = Array.Empty<LicenseLimitUsageResource>();
    }
}
