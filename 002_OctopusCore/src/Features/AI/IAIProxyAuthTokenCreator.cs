/*
 * Creates an authentication token string from an AI proxy signing key.
 */
using Octopus.Core.Model.Signing;

namespace Octopus.Core.Features.AI;

public interface IAIProxyAuthTokenCreator
{
    string CreateAuthenticationToken(AIProxySigningKey signingKey);
}
