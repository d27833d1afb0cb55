/*
 * Deletes a deployment on DELETE deployments/{id} by sending the bound command to the mediator.
 */
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Deployments;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Deployments
{
    public class DeleteDeploymentController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public DeleteDeploymentController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("deployments/{id}")]
        public async Task DeleteDeployment(
            DeleteDeploymentCommand command,
            CancellationToken cancellationToken)
        {
            // The handler's response is awaited and then discarded, so the action writes no body.
            await mediator.Do<DeleteDeploymentCommand, DeleteDeploymentResponse>(command, cancellationToken);
        }
    }
}
