/*
 * Deletes a feed by id through the mediator's Do, on a controller derived from
 * SpaceScopedWithDefaultSpaceApiController.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Feeds.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Feeds
{
    public class DeleteFeedController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteFeedController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("feeds/{id}")]
        public async Task DeleteFeed(DeleteFeedCommand command, CancellationToken cancellationToken)
        {
            // The DeleteFeedResponse is discarded and the action returns a bare Task, so the
            // caller gets no response body.
            await mediator.Do<DeleteFeedCommand, DeleteFeedResponse>(command, cancellationToken);
        }
    }
}
