/*
 * Updates a channel over two PUT routes. Both bind the same ModifyChannelCommand, run it through
 * the mediator and return only the updated channel resource from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace CalvaDor.Web.Controllers.Channels
{
    public class ModifyChannelController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyChannelController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The top-level route has no project segment, so only the channel id comes from the route.
        /// </summary>
        [HttpPut("channels/{id}")]
        public async Task<ChannelResource> ModifyChannel_Legacy(ModifyChannelCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            return response.Channel;
        }

        /// <summary>
        /// Same command and the same unwrapping as the route above. The only difference is that
        /// projectId is also in the route values open to binding.
        /// </summary>
        [HttpPut("projects/{projectId}/channels/{id}")]
        public async Task<ChannelResource> ModifyChannel(ModifyChannelCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            return response.Channel;
        }
    }
}
