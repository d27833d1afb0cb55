/*
 * Updates a deployment target on PUT machines/{machineid} by sending the bound command to the
 * mediator and returning only the resulting machine resource.
 */
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Machines;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.DeploymentTargets
{
    public class ModifyDeploymentTargetController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public ModifyDeploymentTargetController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("machines/{machineid}")]
        public async Task<MachineResource> ModifyDeploymentTarget(
            ModifyDeploymentTargetCommand command,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Do<ModifyDeploymentTargetCommand, ModifyDeploymentTargetResponse>(command, cancellationToken);
            // Only Resource from the handler's response is written back to the caller, so other
            // response members are dropped.
            return response.Resource;
        }
    }
}
