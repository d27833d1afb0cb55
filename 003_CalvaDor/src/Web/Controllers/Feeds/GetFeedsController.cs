/*
 * Lists feeds as a ResourceCollection: the caller's client version is parsed from User-Agent onto
 * the request, which then goes through the mediator, and Feeds is unwrapped from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Feeds.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Feeds
{
    public class GetFeedsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetFeedsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("feeds")]
        public async Task<ResourceCollection<FeedResource>> GetFeeds(
            [StringDelimitedByCommaSupportEnabled(nameof(GetFeedsRequest.FeedType), nameof(GetFeedsRequest.Ids))] GetFeedsRequest request,
            [FromHeader(Name = "User-Agent")] string? userAgent,
            CancellationToken cancellationToken)
        {
            request.ClientVersion = UserAgentParser.CallerOctopusClientVersion(userAgent);
            var response = await mediator.Request<GetFeedsRequest, GetFeedsResponse>(request, cancellationToken);
            return response.Feeds;
        }
    }
}
