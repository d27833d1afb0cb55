/*
 * Deletes the deployment target named by machines/{id} through the mediator's Do call. The typed
 * response is awaited and then discarded, so a successful call returns no body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.DeploymentTargets;

public class DeleteDeploymentTargetController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    [HttpDelete("machines/{id}")]
    public async Task DeleteDeploymentTarget(DeleteDeploymentTargetCommand command, CancellationToken cancellationToken)
    {
        await mediator.Do<DeleteDeploymentTargetCommand, DeleteDeploymentTargetResponse>(command, cancellationToken);
    }
}
