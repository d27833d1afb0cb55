/*
 * Deletes an artifact on DELETE artifacts/{id} by sending the bound DeleteArtifactCommand through
 * the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Artifacts.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Artifacts
{
    public class DeleteArtifactController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteArtifactController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("artifacts/{id}")]
        public async Task DeleteArtifact(DeleteArtifactCommand command, CancellationToken cancellationToken)
        {
            // The command's result is discarded and the action returns a bare Task, so a completed
            // delete yields an empty success response.
            await mediator.Do(command, cancellationToken);
        }
    }
}
