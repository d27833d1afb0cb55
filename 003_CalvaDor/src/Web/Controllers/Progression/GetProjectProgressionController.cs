/*
 * Exposes project progression on three GET routes. Two legacy routes return only the Progression
 * part of the response, while the v1 route returns the whole response. Both actions send the same
 * request type through the mediator.
 */
#nullable enable
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Progression.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Controllers;

namespace CalvaDor.Web.Controllers.Progression;

public class GetProjectProgressionController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public GetProjectProgressionController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Both legacy paths map to this one action; unwrapping Progression makes these routes return
    /// the bare progression resource.
    /// </summary>
    [HttpGet("progression/{projectId}")]
    [HttpGet("projects/{projectId}/progression")]
    public async Task<Octopus.Core.Resources.ProgressionResource> GetProjectProgression_Legacy(GetProjectProgressionRequest request, CancellationToken cancellationToken)
        => (await mediator.Request<GetProjectProgressionRequest, GetProjectProgressionResponse>(request, cancellationToken)).Progression;

    /// <summary>
    /// The v1 suffix separates the full-response route from the legacy path it extends.
    /// </summary>
    [HttpGet("projects/{projectId}/progression/v1")]
    public async Task<GetProjectProgressionResponse> GetProjectProgression(GetProjectProgressionRequest request, CancellationToken cancellationToken)
        => await mediator.Request<GetProjectProgressionRequest, GetProjectProgressionResponse>(request, cancellationToken);
}
