/*
 * Fetches one environment by id on HTTP GET. The bound request goes to the mediator, and only the
 * DeploymentEnvironment property of its response becomes the body.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.Web.Controllers.Environments;

public class GetDeploymentEnvironmentController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public GetDeploymentEnvironmentController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Keeps the EnvironmentResource shape, while the v2 controller serves environments/{id}/v2
    /// with BaseEnvironmentV2Resource.
    /// </summary>
    [HttpGet("environments/{id}")]
    public async Task<EnvironmentResource> GetDeploymentEnvironment(GetDeploymentEnvironmentRequest request, CancellationToken cancellationToken)
    {
        var result = await mediator.Request<GetDeploymentEnvironmentRequest, GetDeploymentEnvironmentResponse>(request, cancellationToken);
        return result.DeploymentEnvironment;
    }
}
