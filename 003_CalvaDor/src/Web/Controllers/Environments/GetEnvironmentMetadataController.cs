/*
 * Returns the settings metadata list for one environment by sending the bound request to the
 * mediator and unwrapping the Resource property of the response.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Environments;

public class GetEnvironmentMetadataController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public GetEnvironmentMetadataController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The regex constraint matches only segments containing Environments- followed by digits, such
    /// as Environments-12. Other segments fail to match this route.
    /// </summary>
    [HttpGet("environments/{environmentId:regex(Environments-\\d+)}/metadata")]
    public async Task<List<DeploymentEnvironmentSettingsMetadata>> GetEnvironmentMetadata(GetEnvironmentMetadataRequest request, CancellationToken cancellationToken)
    {
        return (await mediator.Request<GetEnvironmentMetadataRequest, GetEnvironmentMetadataResponse>(request, cancellationToken)).Resource;
    }
}
