/*
 * Contract for tracking failed API key logins. It checks the address, key, user agent and optional
 * forwarding headers before authentication and returns an InvalidLoginAction. RecordFailure logs
 * each failed key and address pair.
 */
using System.Threading.Tasks;
using CalvaDor.Extensibility.Authentication.HostServices;
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public interface IFailedApiKeyAuthenticationAttemptTracker
    {
        Task<InvalidLoginAction> BeforeAttemptingAuthentication(
            string ipAddress,
            string apiKey,
            string userAgent,
            string? httpClientIpHeader,
            string? httpForwardedForHeader,
            string? httpRemoteAddressHeader,
            CancellationToken cancellationToken);
                    
        void RecordFailure(string apiKey, string ipAddress);
    }
}
