using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Serilog;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    /// <summary>
    /// Asks each request authenticator in turn and keeps the first answer that is not anonymous:
    /// an API key first, then an access token, then a principal an external sign-in established,
    /// then the auth cookie. A rejection stops the search; a disabled user, or a failure while
    /// checking, rejects the request.
    /// </summary>
    public class UserAuthenticator : IUserAuthenticator
    {
        readonly IOctopusRequestAuthenticator[] requestAuthenticators;
        readonly ILogger logger;

        public UserAuthenticator(IApiKeyRequestAuthenticator apiKeyRequestAuthenticator,
            IAccessTokenRequestAuthenticator accessTokenRequestAuthenticator,
            IExternalPrincipalRequestAuthenticator externalPrincipalRequestAuthenticator,
            IAuthCookieRequestAuthenticator authCookieRequestAuthenticator,
            ILogger logger)
        {
            requestAuthenticators = new IOctopusRequestAuthenticator[]
            {
                apiKeyRequestAuthenticator,
                accessTokenRequestAuthenticator,
                externalPrincipalRequestAuthenticator,
                authCookieRequestAuthenticator
            };
            this.logger = logger;
        }

        public async Task<OctopusAuthenticationResult> AuthenticateRequest(HttpContext context, CancellationToken cancellationToken)
        {
            try
            {
                foreach (var authenticator in requestAuthenticators)
                {
                    var result = await authenticator.TryAuthenticateRequest(context, cancellationToken);
                    if (result.IsAnonymous) continue;

                    if (result.User != null && !result.User.IsActive)
                        return OctopusAuthenticationResult.Rejected("Your account has been disabled. Please contact your Octopus administrator.");

                    return result;
                }

                return OctopusAuthenticationResult.Anonymous;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The user may have been found but cannot be confirmed, so the request is refused.
                logger.Warning(ex, "An exception was thrown while trying to establish a principal for the current request");
                return OctopusAuthenticationResult.Rejected("There was a problem verifying your credentials. Your account may have been deleted, has been disabled, or if using Active Directory authentication the domain server may be unavailable. Please contact your Octopus administrator.");
            }
        }
    }
}
