/*
 * Handles the tenanted V1 create-deployment command by relaying it to the mediator and returning
 * the handler's response as the body.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Deployments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Deployments
{
    /// <summary>
    /// With ApiController, invalid model state gets a 400 answer before the action runs, and the
    /// complex command parameter is bound from the request body.
    /// </summary>
    [ApiController]
    public class CreateDeploymentTenantedController : SpaceScopedApiController
    {
        private readonly IMediator mediator;

        public CreateDeploymentTenantedController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("deployments/create/tenanted/v1")]
        public async Task<CreateDeploymentTenantedResponseV1> CreateDeploymentTenanted(
            CreateDeploymentTenantedCommandV1 command,
            CancellationToken cancellationToken)
        {
            return await mediator.Do<CreateDeploymentTenantedCommandV1, CreateDeploymentTenantedResponseV1>(command, cancellationToken);
        }
    }
}
