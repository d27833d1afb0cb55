/*
 * Maps the principal that earlier middleware attached to the HTTP context onto an application
 * user. Each registered ISupportsAutoUserCreationFromPrincipal is asked to get or create a user
 * for that principal, and the first success is kept. Its identification token is then resolved
 * through the web auth cache. A missing principal, no successful provider or a cache miss gives an
 * anonymous result rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Model.Users;
using Octopus.Data;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Authentication.Extensions;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class ExternalPrincipalRequestAuthenticator : IExternalPrincipalRequestAuthenticator
    {
        readonly IWebAuthCache userCache;
        private readonly IEnumerable<ISupportsAutoUserCreationFromPrincipal> supportsAutoUserCreationFromPrincipals;

        public ExternalPrincipalRequestAuthenticator(IWebAuthCache userCache, IEnumerable<ISupportsAutoUserCreationFromPrincipal> supportsAutoUserCreationFromPrincipals)
        {
            this.userCache = userCache;
            this.supportsAutoUserCreationFromPrincipals = supportsAutoUserCreationFromPrincipals;
        }

        public async Task<OctopusAuthenticationResult> TryAuthenticateRequest(HttpContext context, CancellationToken cancellationToken)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (context.Request == null)
                throw new ArgumentNullException("context.Request");

            var principal = context.User;
            if (principal == null)
            {
                // Usually due to a middleware concern - this middleware should HAVE to ensure
                // it can always find a principal.
                return OctopusAuthenticationResult.Anonymous;
            }

            // The one-minute timeout is linked with the caller's token, so getting or creating the
            // user stops at whichever fires first. The later cache lookup uses only the caller's
            // token.
            using var timeoutCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCancellationTokenSource.Token);

            //This requires us to register a ISupportsAutoUserCreationFromPrincipal to create and return IUsers for Octopus
            var user = supportsAutoUserCreationFromPrincipals.Select(p => p.GetOrCreateUser(principal, cts.Token)).OfType<ISuccessResult<IUser>>().FirstOrDefault();
            // Select is lazy, so providers are called in registration order and enumeration stops
            // at the first one returning a success result. Null means none succeeded or none are
            // registered.
            if (user == null)
            {
                return OctopusAuthenticationResult.Anonymous;
            }

            // User may have just been created
            var octopusUser = await userCache.GetUserForIdentificationToken(user.Value.IdentificationToken, cancellationToken);
            // The cache can still miss even after a provider succeeded; the request then stays
            // anonymous.
            return octopusUser is null
                ? OctopusAuthenticationResult.Anonymous
                : OctopusAuthenticationResult.Authenticated(octopusUser, AuthenticationSourceDescriptor.SystemSecurityPrincipal(principal));
        }
    }
}
