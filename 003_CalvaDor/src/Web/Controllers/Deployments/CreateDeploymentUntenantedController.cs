/*
 * Handles the untenanted V1 create-deployment command by relaying it to the mediator and returning
 * the handler's response unchanged as the body. It matches the tenanted controller except for the
 * command and response types.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Deployments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Deployments
{
    /// <summary>
    /// ApiController binds the command from the body and returns 400 on invalid model state without
    /// calling the mediator.
    /// </summary>
    [ApiController]
    public class CreateDeploymentUntenantedController : SpaceScopedApiController
    {
        private readonly IMediator mediator;

        public CreateDeploymentUntenantedController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("deployments/create/untenanted/v1")]
        public async Task<CreateDeploymentUntenantedResponseV1> CreateDeploymentUntenanted(
            CreateDeploymentUntenantedCommandV1 command,
            CancellationToken cancellationToken)
        {
            return await mediator.Do<CreateDeploymentUntenantedCommandV1, CreateDeploymentUntenantedResponseV1>(command, cancellationToken);
        }
    }
}
