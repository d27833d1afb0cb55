/*
 * Contract for tracking failed access token logins. Before authentication it takes the caller's
 * address, token, user agent and three optional forwarding headers, and returns the
 * InvalidLoginAction to apply. Failures are recorded per token and address.
 */
using System.Threading.Tasks;
using CalvaDor.Extensibility.Authentication.HostServices;
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public interface IFailedAccessTokenAuthenticationAttemptTracker
    {
        Task<InvalidLoginAction> BeforeAttemptingAuthentication(
            string ipAddress,
            string accessToken,
            string userAgent,
            string? httpClientIpHeader,
            string? httpForwardedForHeader,
            string? httpRemoteAddressHeader,
            CancellationToken cancellationToken);
                    
        void RecordFailureForAccessToken(string accessToken, string ipAddress);
    }
}
