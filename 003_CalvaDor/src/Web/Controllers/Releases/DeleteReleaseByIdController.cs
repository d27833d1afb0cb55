/*
 * Deletes a release by sending the bound command, with the id from the route, through the
 * mediator's Do; the response is awaited and then discarded.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Releases.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Releases
{
    public class DeleteReleaseByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public DeleteReleaseByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("releases/{id}")]
        public async Task DeleteReleaseById(DeleteReleaseByIdCommand command, CancellationToken cancellationToken)
        {
            await mediator.Do<DeleteReleaseByIdCommand, DeleteReleaseByIdResponse>(command, cancellationToken);
        }
    }
}
