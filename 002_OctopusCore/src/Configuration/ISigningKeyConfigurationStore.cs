/*
 * Signing key settings: the number of days until expiry and until revocation, and the public key
 * hosting location. It also gets the whole configuration and sets it asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Signing;

namespace Octopus.Core.Configuration
{
    public interface ISigningKeyConfigurationStore
    {
        int GetExpireAfterDays();
        int GetRevokeAfterDays();
        PublicKeyHostingLocation GetPublicKeyHostingLocation();
        SigningKeyConfiguration Get();
        Task Set(SigningKeyConfiguration configuration, CancellationToken cancellationToken);
    }
}
