/*
 * Serves the anonymously reachable home document of one space, built by a custom responder that
 * returns the root resource type.
 */
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class SpaceHomeNancyModule : OctopusNancyModule
    {
        public SpaceHomeNancyModule() : base(RouteScoping.System)
        {
            // The regex captures spaceId, so /Spaces-12 yields spaceId Spaces-12, while
            // /Spaces-abc fails the digit match.
            Get["/(?<spaceId>Spaces-\\d+)"] = () =>
                this.CustomAction<RootResource, SpaceHomeResponder>()
                    .AllowAnonymousAccess()
                    .WithDescription("Returns a document describing the specified Space and links to other parts of the API that apply to the Space.");
        }
    }
}
