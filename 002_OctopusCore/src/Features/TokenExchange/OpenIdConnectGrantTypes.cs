/*
 * Holds the string constants the token exchange uses: the grant type and subject token type a
 * request must name, and the token types its response reports.
 */
namespace Octopus.Core.Features.TokenExchange
{
    public class OpenIdConnectExtensionGrantTypes
    {
        public const string TokenExchange = "urn:ietf:params:oauth:grant-type:token-exchange";
    }

    public class OpenIdConnectIssuedTokenTypes
    {
        public const string Jwt = "urn:ietf:params:oauth:token-type:jwt";
        public const string AccessToken = "urn:ietf:params:oauth:token-type:access_token";
    }

    public class OpenIdConnectTokenTypes
    {
        public const string Bearer = "Bearer";
    }
}
