/*
 * Lists the package versions of one feed by sending the bound GetFeedPackageVersionsRequest
 * through the mediator and returning its PackageVersions collection.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Resources.Feeds;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Feeds
{
    public class GetFeedPackageVersionsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetFeedPackageVersionsController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        /// <summary>
        /// The literal versions segment after packages separates this route from packages/search on
        /// the same feed. Any filtering comes from the bound request; the action passes it on
        /// unchanged.
        /// </summary>
        [HttpGet("feeds/{id}/packages/versions")]
        public async Task<ResourceCollection<PackageVersionResource>> GetFeedPackageVersions(
            GetFeedPackageVersionsRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetFeedPackageVersionsRequest, GetFeedPackageVersionsResponse>(request, cancellationToken);
            return response.PackageVersions;
        }
    }
}
