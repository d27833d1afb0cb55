/*
 * Creates a channel over two POST routes, both of which bind the same CreateChannelCommand and
 * send it to the mediator. The top-level route answers with a Created result pointing at the
 * channel's Self link, while the project-scoped route returns just the channel resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace CalvaDor.Web.Controllers.Channels
{
    public class CreateChannelController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateChannelController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The top-level route has no project segment, so the command has to carry its project some
        /// other way. The Location header comes from the channel's "Self" link, resolved by
        /// Url.Content.
        /// </summary>
        [HttpPost("channels")]
        public async Task<CreatedResult<ChannelResource>> CreateChannel_Legacy(CreateChannelCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            return Created(Url.Content(response.Channel.Links["Self"].ToString()), response.Channel);
        }

        /// <summary>
        /// Here projectId comes from the route, and the response is the bare channel with the
        /// default success status.
        /// </summary>
        [HttpPost("projects/{projectId}/channels")]
        public async Task<ChannelResource> CreateChannel(CreateChannelCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            return response.Channel;
        }
    }
}
