/*
 * Serves the space home document anonymously for a space id. It sets a self link resolved for that
 * space, then copies in every link from the space link provider.
 */
using System.Threading;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Web.Controllers.Home.LinkProviders;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.Home
{
    public class SpaceHomeController : SystemScopedApiController
    {
        /// <summary>
        /// The segment must match Spaces- followed by digits, so Spaces-12 reaches this action
        /// while Space-12 does not.
        /// </summary>
        [HttpGet("{spaceId:regex(Spaces-\\d+)}")]
        [AllowAnonymous]
        [SwaggerOperation(Description = "Returns a document describing the specified Space and links to other parts of the API that apply to the Space.", OperationId = "getSpaceHome")]
        public SpaceRootResource SpaceHome(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // Only the self link has its template resolved with the space id here; the provider's
            // links are added as they come.
            var spaceRootResource = new SpaceRootResource
            {
                Links = LinkCollection.Self(UrlTemplate.Resolve(Route.Api.ForSystem().SpaceHome.Get, new { spaceId }))
            };

            foreach (var resourceLink in SpaceScopedHomeLinksProvider.GetSpaceLinks(spaceId))
            {
                spaceRootResource.Links.Add(resourceLink.Key, resourceLink.Url);
            }

            return spaceRootResource;
        }
    }
}
