/*
 * Returns one feed by id. It first stores the client version parsed from the User-Agent header on
 * the request, then sends the request through the mediator and unwraps FeedResource from the
 * response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Feeds.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace CalvaDor.Web.Controllers.Feeds
{
    public class GetFeedController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetFeedController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        [HttpGet("feeds/{id}")]
        public async Task<FeedResource> GetFeed(
            GetFeedRequest request, 
            [FromHeader(Name = "User-Agent")] string? userAgent, 
            CancellationToken cancellationToken)
        {
            // Must come before the mediator call; a missing header reaches the parser as null.
            request.ClientVersion = UserAgentParser.CallerOctopusClientVersion(userAgent);
            var response = await mediator.Request<GetFeedRequest, GetFeedResponse>(request, cancellationToken);
            return response.FeedResource;
        }
    }
}
