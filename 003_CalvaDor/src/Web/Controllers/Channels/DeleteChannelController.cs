/*
 * Deletes a channel over three DELETE routes. The top-level route uses DeleteChannelCommand, and
 * both project-scoped routes use DeleteChannelCommandV2. Only the "/v2" route returns the
 * mediator's response; the other two return no body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Channels.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Channels
{
    public class DeleteChannelController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteChannelController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The original top-level route, keyed by channel id alone.
        /// </summary>
        [HttpDelete("channels/{id}")]
        public async Task DeleteChannel_Legacy(DeleteChannelCommand command, CancellationToken cancellationToken)
        {
            await mediator.Do(command, cancellationToken);
        }

        /// <summary>
        /// This overload shares the name DeleteChannel_Legacy and is told apart by its parameter
        /// type. It runs the V2 command but drops the response.
        /// </summary>
        [HttpDelete("projects/{projectId}/channels/{id}")]
        public async Task DeleteChannel_Legacy(DeleteChannelCommandV2 command, CancellationToken cancellationToken)
        {
            await mediator.Do(command, cancellationToken);
        }

        /// <summary>
        /// Same command as the overload above, but the DeleteChannelResponseV2 is passed back to
        /// the caller.
        /// </summary>
        [HttpDelete("projects/{projectId}/channels/{id}/v2")]
        public async Task<DeleteChannelResponseV2> DeleteChannel(DeleteChannelCommandV2 command, CancellationToken cancellationToken)
        {
            return await mediator.Do(command, cancellationToken);
        }
    }
}
