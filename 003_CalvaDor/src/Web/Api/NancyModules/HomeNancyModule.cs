/*
 * Maps the API root to HomeResponder, which returns a document describing the server with links to
 * the rest of the API.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    [ExcludeFromCodeCoverage]
    public class HomeNancyModule : OctopusNancyModule
    {
        public HomeNancyModule() : base(RouteScoping.System)
        {
            // The empty path matches the module's base path itself and needs no authentication.
            Get[""] = () => this.CustomAction<RootResource, HomeResponder>()
                .WithDescription("Returns a document describing the current CalvaDor and links to other parts of the API.")
                .AllowAnonymousAccess();
        }
    }
}
