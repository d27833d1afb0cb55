/*
 * Answers a request for one space's home document. It builds a SpaceRootResource whose self link
 * is the space home route filled with the requested spaceId. It then adds every link that a
 * SpaceScopedHomeLinksProvider yields when resolved inside that space's context, and returns the
 * result as JSON with status OK. Only the provider lookup runs in the space context; the self link
 * is resolved in the request's own context.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class SpaceHomeResponder : CustomActionResponder<SpaceHomeResponder>
    {
        private static readonly OctopusJsonRegistration<SpaceRootResource> ResultRegistration = RegisterReturnedResponse<SpaceRootResource>(Nancy.HttpStatusCode.OK);
        private static readonly ParameterProperty<string> spaceIdParameter = RegisterParameter<string>("spaceId", "ID of the space");
        private readonly ISpaceContextSwitcher spaceContextSwitcher;
        private readonly SpaceHomeRoutes spaceHomeRoutes;

        public SpaceHomeResponder(ISpaceContextSwitcher spaceContextSwitcher, SpaceHomeRoutes spaceHomeRoutes)
        {
            this.spaceContextSwitcher = spaceContextSwitcher;
            this.spaceHomeRoutes = spaceHomeRoutes;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var spaceId = spaceIdParameter.GetValue(this);
            var result = new SpaceRootResource
            {
                Links = LinkCollection.Self(ResolveLink(spaceHomeRoutes.Get, new { spaceId }))
            };

            foreach (var link in SpaceLinks(spaceId))
            {
                result.Links.Add(link.Key, link.Url);
            }

            return ResultRegistration.ReturnOctopusJson(this, result);
        }

        System.Collections.Generic.IEnumerable<ResourceLink> SpaceLinks(string spaceId)
        {
            // ToList enumerates the provider's lazy iterator while still inside the space context,
            // so every link is built before the context switch ends.
            return spaceContextSwitcher.PerformInSpaceContext<SpaceScopedHomeLinksProvider, IEnumerable<ResourceLink>>(spaceId, provider => provider.SpaceLinks.ToList());
        }
    }
}
