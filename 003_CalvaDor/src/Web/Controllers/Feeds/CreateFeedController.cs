/*
 * Handles POST to feeds: the command gets a client version parsed from the caller's User-Agent
 * header, is sent through the mediator's Do, and the reply is a Created result carrying the new
 * feed resource with its Self link as location.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Feeds.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Feeds;

namespace CalvaDor.Web.Controllers.Feeds
{
    public class CreateFeedController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateFeedController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("feeds")]
        public async Task<CreatedResult<FeedResource>> CreateFeed(CreateFeedCommand command, [FromHeader(Name = "User-Agent")] string userAgent, CancellationToken cancellationToken)
        {
            // Has to run before the mediator call so the handler sees the parsed version on the
            // command.
            command.ClientVersion = UserAgentParser.CallerOctopusClientVersion(userAgent);
            var response = await mediator.Do(command, cancellationToken);
            // The location comes from the Self link of the FeedResource nested in the response,
            // not from a path built here.
            return Created(response.FeedResource.Links["Self"].ToString(), response.FeedResource);
        }
    }
}
