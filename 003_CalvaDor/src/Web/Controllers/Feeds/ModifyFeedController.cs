/*
 * Updates a feed on PUT feeds/{id}. The client version parsed from the User-Agent header is placed
 * on the command, the command goes through the mediator's Do, and FeedResource is unwrapped from
 * the ModifyFeedResponse.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Feeds.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace CalvaDor.Web.Controllers.Feeds
{
    public class ModifyFeedController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyFeedController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        [HttpPut("feeds/{id}")]
        public async Task<FeedResource> ModifyFeed(
            ModifyFeedCommand command, 
            [FromHeader(Name = "User-Agent")] string? userAgent, 
            CancellationToken cancellationToken)
        {
            // Set before Do so the handler sees it; a missing header gives the parser null.
            command.ClientVersion = UserAgentParser.CallerOctopusClientVersion(userAgent);
            var response = await mediator.Do<ModifyFeedCommand, ModifyFeedResponse>(command, cancellationToken);
            return response.FeedResource;
        }
    }
}
