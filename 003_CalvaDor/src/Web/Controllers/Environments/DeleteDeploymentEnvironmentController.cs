/*
 * Deletes an environment on HTTP DELETE by passing the bound command to the mediator through Do.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.Web.Controllers.Environments;

public class DeleteDeploymentEnvironmentController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public DeleteDeploymentEnvironmentController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpDelete("environments/{id}")]
    public async Task DeleteDeploymentEnvironment(DeleteDeploymentEnvironmentCommand command, CancellationToken cancellationToken)
    {
        // The mediator's response is discarded, so the plain Task return gives the client an empty
        // success response once the awaited call completes.
        await mediator.Do<DeleteDeploymentEnvironmentCommand, DeleteDeploymentEnvironmentResponse>(command, cancellationToken);
    }
}
