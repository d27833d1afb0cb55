/*
 * Publishes one system-scoped GET route that describes the enabled authentication providers, and
 * marks it for anonymous access so it answers callers who have not yet signed in.
 */
using CalvaDor.Web.Api.Actions.Authentication;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class AuthenticationNancyModule : OctopusNancyModule
    {
        public AuthenticationNancyModule() : base(RouteScoping.System)
        {
            Get["/authentication"] = () => CustomAction<AuthenticationResource, AuthenticationResponder>()
                .WithDescription("Provides the details of the enabled authentication providers.")
                .AllowAnonymousAccess();
        }
    }
}
