/*
 * Picks the principal for an incoming Nancy request by asking a fixed, ordered list of request
 * authenticators. The first result that isn't anonymous wins. A rejection from that authenticator
 * is returned as it is. An inactive principal, or any exception along the way, turns into a
 * rejection that also revokes the auth cookies. If no authenticator claims the request, it
 * proceeds as anonymous.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.Core.Model.Users;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class OctopusPrincipalEstablisher : IOctopusPrincipalEstablisher
    {
        private readonly IAuthCookieService authCookieService;
        /// <summary>
        /// Held in priority order and exposed read-only through RequestAuthenticators.
        /// </summary>
        private readonly IOctopusRequestAuthenticator[] requestAuthenticators;
        private readonly ILog log = Log.Octopus();

        public OctopusPrincipalEstablisher(IAuthCookieService authCookieService,
            ApiKeyRequestAuthenticator apiKeyRequestAuthenticator,
            AuthCookieRequestAuthenticator authCookieRequestAuthenticator,
            ExternalPrincipalRequestAuthenticator externalPrincipalRequestAuthenticator)
        {
            this.authCookieService = authCookieService;

            // The array order sets priority: API key first, then external principal, then auth
            // cookie.
            requestAuthenticators = new IOctopusRequestAuthenticator[]
            {
                apiKeyRequestAuthenticator,
                externalPrincipalRequestAuthenticator,
                authCookieRequestAuthenticator
            };
        }

        public IReadOnlyCollection<IOctopusRequestAuthenticator> RequestAuthenticators => requestAuthenticators;

        public OctopusAuthenticationResult EstablishPrincipalForRequest(NancyContext context)
        {
            try
            {
                // Select is lazy, so FirstOrDefault stops at the first non-anonymous result and
                // the later authenticators are never called.
                var firstValid = requestAuthenticators
                    .Select(authenticator => authenticator.TryAuthenticateRequest(context))
                    .FirstOrDefault(result => !result.IsAnonymous);

                //if the authenticator tells us to reject the request, we authentically reject
                if (firstValid?.RejectionResponse != null)
                {
                    // A rejection wins even if the same result also carries a principal.
                    return firstValid;
                }

                // Only an explicit IsActive of false rejects. A principal that is null or active
                // is accepted as it is.
                if (firstValid?.Principal != null && firstValid.Principal.IsActive == false)
                {
                    //If a user has been disabled we need to invalidate their cookie.
                    return RejectAndRevokeCookies(context.Request, "Your account has been disabled. Please contact your Octopus administrator.");
                }

                //otherwise, we accept it
                return firstValid ?? OctopusAuthenticationResult.Anonymous;
            }
            catch (System.Exception ex)
            {
                //something went wrong, and we found the principal, but we don't know if it is authorized or not,
                //so we error on the side of caution and reject the request
                log.Warn(ex, "An exception was thrown while trying to establish a principal for the current request");
                // Any failure, including one thrown inside an authenticator, leads to rejection
                // rather than anonymous access. The warning log keeps the exception.
                return RejectAndRevokeCookies(context.Request,
                    "There was a problem verifying your credentials. Your account may have been deleted, has been disabled, or if using Active Directory authentication the domain server may be unavailable. Please contact your Octopus administrator.");
            }
        }

        /// <summary>
        /// Builds an unauthorized error response that carries the revocation cookies from
        /// IAuthCookieService, so the client loses its auth cookie along with the request.
        /// </summary>
        private OctopusAuthenticationResult RejectAndRevokeCookies(Request request, string rejectionMessage)
        {
            var revokeCookies = authCookieService.CreateAuthRevocationCookies(request);
            var error = ErrorResponse.Unauthorized(request, rejectionMessage).WithCookies(revokeCookies);
            return OctopusAuthenticationResult.Rejected(error);
        }
    }
}
