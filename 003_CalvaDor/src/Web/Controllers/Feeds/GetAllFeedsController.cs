/*
 * Returns the feeds in the response's AllFeeds as an array. The caller's User-Agent is parsed into
 * a client version on the request, and the request then goes through the mediator. The
 * DataVersionCacheEnabled attribute names the Feed model type.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Feeds.MessageContracts;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace CalvaDor.Web.Controllers.Feeds
{
    public class GetAllFeedsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllFeedsController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        [HttpGet("feeds/all")]
        [DataVersionCacheEnabled(typeof(Core.Model.Feeds.Feed))]
        public async Task<FeedResource[]> GetAllFeeds(
            GetAllFeedsRequest request, 
            [FromHeader(Name = "User-Agent")] string? userAgent, 
            CancellationToken cancellationToken)
        {
            // The version has to be set before the mediator call so the handler receives it;
            // userAgent is null when the header is absent.
            request.ClientVersion = UserAgentParser.CallerOctopusClientVersion(userAgent);
            var response = await mediator.Request<GetAllFeedsRequest, GetAllFeedsResponse>(request, cancellationToken);
            return response.AllFeeds;
        }
    }
}
