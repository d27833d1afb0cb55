/*
 * Handles an HTTP POST that creates an environment. The bound command goes to the mediator through
 * Do, and the created resource comes back in a Created (201) response.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.Web.Controllers.Environments;

public class CreateEnvironmentController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public CreateEnvironmentController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("environments")]
    public async Task<CreatedResult<EnvironmentResource>> CreateEnvironment(CreateEnvironmentCommand command, CancellationToken cancellationToken)
    {
        var result = await mediator.Do<CreateEnvironmentCommand, CreateEnvironmentResponse>(command, cancellationToken);
        // The Location header comes from the new resource's Self link, so the handler must fill
        // that link in before returning.
        return Created(result.Environment.Links["Self"].ToString(), result.Environment);
    }
}
