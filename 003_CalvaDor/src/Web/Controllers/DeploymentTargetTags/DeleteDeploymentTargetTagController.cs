/*
 * Handles DELETE deploymenttargettags/{tag} by passing the command to the mediator's Do call and
 * awaiting it. The typed response is discarded, so a successful call returns no body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentTargetTags.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.DeploymentTargetTags;

public class DeleteDeploymentTargetTagController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    [HttpDelete("deploymenttargettags/{tag}")]
    public async Task DeleteDeploymentTargetTag(DeleteDeploymentTargetTagCommand command, CancellationToken cancellationToken)
    {
        await mediator.Do<DeleteDeploymentTargetTagCommand, DeleteDeploymentTargetTagResponse>(command, cancellationToken);
    }
}
