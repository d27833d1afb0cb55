/*
 * Searches the packages of one feed: the bound GetFeedPackageDescriptorsSearchRequest, whose route
 * carries the feed id, goes through the mediator, and the response's PackageDescriptions
 * collection is returned. Unlike the single-feed and feed-list actions, no User-Agent client
 * version is set on this request.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Resources.Feeds;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;


namespace CalvaDor.Web.Controllers.Feeds
{
    public class GetFeedPackageDescriptorsSearchController: SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetFeedPackageDescriptorsSearchController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        [HttpGet("feeds/{id}/packages/search")]
        public async Task<ResourceCollection<PackageDescriptionResource>> GetFeedPackageDescriptorsSearch(
            GetFeedPackageDescriptorsSearchRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetFeedPackageDescriptorsSearchRequest, GetFeedPackageDescriptorsSearchResponse>(request, cancellationToken);
            // Returned as the ResourceCollection from the response, with no copying or paging done
            // here.
            return response.PackageDescriptions;
        }
    }
}
