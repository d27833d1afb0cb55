/*
 * Creates a deployment through the mediator on two routes that share one command and one handler.
 * Both set the location from the created deployment's Self link. The older deployments route puts
 * only the deployment resource in the body, while deployments/v1 returns the full response.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.Web.Controllers.Deployments
{
    public class CreateDeploymentController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public CreateDeploymentController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("deployments")]
        public async Task<CreatedResult<DeploymentResource>> CreateDeployment_Legacy(
            CreateDeploymentCommand command,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Do<CreateDeploymentCommand, CreateDeploymentResponse>(command, cancellationToken);

            // Url.Content resolves a leading ~/ in the Self link against the app's base path and
            // returns other values as they are.
            return Created(Url.Content(response.Deployment.Links["Self"].ToString()), response.Deployment);
        }

        [HttpPost("deployments/v1")]
        public async Task<CreatedResult<CreateDeploymentResponse>> CreateDeployment(
            CreateDeploymentCommand command,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Do<CreateDeploymentCommand, CreateDeploymentResponse>(command, cancellationToken);

            return Created(Url.Content(response.Deployment.Links["Self"].ToString()), response);
        }
    }
}
