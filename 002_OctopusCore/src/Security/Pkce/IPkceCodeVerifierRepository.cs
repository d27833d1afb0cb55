/*
 * Keeps a PKCE code verifier keyed by authorization server, since the verifier must still be
 * available at token exchange. Update writes it, Get reads it back and Remove clears it, each
 * asynchronously.
 */
using Octopus.Core.Model.Security.Pkce;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Security.Pkce;

public interface IPkceCodeVerifierRepository
{
    Task Update(PkceAuthorizationServer authorizationServer, string codeVerifier, CancellationToken cancellationToken);
    Task<string> Get(PkceAuthorizationServer authorizationServer, CancellationToken cancellationToken);
    Task Remove(PkceAuthorizationServer authorizationServer, CancellationToken cancellationToken);
}
