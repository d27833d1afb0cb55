/*
 * Returns a token created for a connection together with its expiry as a long; both are immutable
 * after construction.
 */
namespace Octopus.Core.Features.GitHub.AppClientContracts
{
    public class CreateTokenForConnectionResponse
    {
        public CreateTokenForConnectionResponse(string token, long tokenExpiry)
        {
            Token = token;
            TokenExpiry = tokenExpiry;
        }

        public string Token { get; }
        
        public long TokenExpiry { get; }
    }
}
