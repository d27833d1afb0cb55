/*
 * Updates an environment on HTTP PUT. The bound command goes to the mediator through Do, and the
 * Resource of the response becomes the body.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.Web.Controllers.Environments;

public class ModifyEnvironmentController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public ModifyEnvironmentController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPut("environments/{environmentId}")]
    public async Task<EnvironmentResource> ModifyEnvironment(ModifyEnvironmentCommand command, CancellationToken cancellationToken)
    {
        // Unlike create, no Location header or Created result is built here; the updated resource
        // is returned as a plain body.
        var result = await mediator.Do<ModifyEnvironmentCommand, ModifyEnvironmentResponse>(command, cancellationToken);

        return result.Resource;
    }
}
