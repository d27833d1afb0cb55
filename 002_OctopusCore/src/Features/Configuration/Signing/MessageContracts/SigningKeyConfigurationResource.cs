/*
 * The signing key configuration as sent to clients; the hosting location is Internal unless
 * something assigns another value.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Signing.MessageContracts
{
    [MessageContract]
    public class SigningKeyConfigurationResource : Resource
    {
        public int ExpireAfterDays { get; set; }
        public int RevokeAfterDays { get; set; }
        public PublicKeyHostingLocation PublicKeyHostingLocation { get; set; } = PublicKeyHostingLocation.Internal;
    }
}
