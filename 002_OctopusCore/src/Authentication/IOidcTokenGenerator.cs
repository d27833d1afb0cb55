/*
 * Turns an OpenID Connect context into an OIDC token generation result.
 */
namespace Octopus.Core.Authentication;

public interface IOidcTokenGenerator
{
    OidcTokenGenerationResult GenerateOidcToken(OpenIdConnectContext context);
}
