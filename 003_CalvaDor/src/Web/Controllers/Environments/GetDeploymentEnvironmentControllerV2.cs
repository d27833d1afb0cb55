/*
 * Fetches one environment through the v2 route and returns it as a BaseEnvironmentV2Resource
 * rather than the EnvironmentResource of the unversioned route.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.Web.Controllers.Environments;

public class GetDeploymentEnvironmentControllerV2 : SpaceScopedApiController
{
    private readonly IMediator mediator;

    public GetDeploymentEnvironmentControllerV2(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("environments/{id}/v2")]
    public async Task<BaseEnvironmentV2Resource> GetDeploymentEnvironment(GetDeploymentEnvironmentRequestV2 request, CancellationToken cancellationToken)
    {
        // The response wrapper is dropped, so only its Environment property reaches the client.
        // This controller derives from SpaceScopedApiController, not the base the unversioned
        // route uses.
        var result = await mediator.Request<GetDeploymentEnvironmentRequestV2, GetDeploymentEnvironmentResponseV2>(request, cancellationToken);
        return result.Environment;
    }
}
