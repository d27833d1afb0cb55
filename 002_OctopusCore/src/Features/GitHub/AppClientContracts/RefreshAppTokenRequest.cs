/*
 * Wraps the refresh token sent when asking for a new app token.
 */
namespace Octopus.Core.Features.GitHub.AppClientContracts
{
    public class RefreshAppTokenRequest
    {
        public RefreshAppTokenRequest(string refreshToken)
        {
            RefreshToken = refreshToken;
        }
        
        public string RefreshToken { get; }
    }
}
