/*
 * Sets the OpenFeature evaluation context for the current request's user, so later flag
 * evaluations can target by username, display name and email. The principal and feature client are
 * injected into InvokeAsync per request. System users, guests and two named principals are
 * skipped, which leaves the client's context as it was.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Model.Users;
using CalvaDor.Extensibility.Authentication.HostServices;
using OpenFeature;
using OpenFeature.Model;

namespace CalvaDor.Web.Middleware
{
    public class OpenFeatureUserContextMiddleware   
    {
        readonly RequestDelegate next;
        readonly string[] unscopedPrincipals;

        public OpenFeatureUserContextMiddleware(RequestDelegate next)
        {
            this.next = next;
            // Matched with Contains on the array, which uses exact, case-sensitive string equality
            // on the username.
            unscopedPrincipals = ["AuthProcessor", "ImpersonatedSystemAdmin"];
        }

        public async Task InvokeAsync(HttpContext httpContext,
            IOctopusPrincipalInternal principal,
            IFeatureClient client)
        {
            if (principal.IsSystemUser || principal.IsGuestUser() || unscopedPrincipals.Contains(principal.Username))
            {
                await next(httpContext);
            }
            else
            {
                var builder = EvaluationContext.Builder()
                    .Set("username", principal.Username)
                    .Set("displayName", principal.DisplayName)
                    .Set("emailAddress", principal.EmailAddress);

                // The context is set before next, so every downstream flag evaluation in this
                // request sees it.
                client.SetContext(builder.Build());
                await next(httpContext);
            }
        }
    }
}
