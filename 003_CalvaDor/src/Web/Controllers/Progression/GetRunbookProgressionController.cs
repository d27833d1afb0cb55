/*
 * Follows the same pattern for runbooks: a legacy GET returning only the Progression property and
 * a v1 GET returning the full response, each built from one mediator request.
 */
#nullable enable
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Progression.MessageContracts;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Controllers;

namespace CalvaDor.Web.Controllers.Progression;

public class GetRunbookProgressionController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public GetRunbookProgressionController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Drops the rest of GetRunbookProgressionResponse and returns only its
    /// RunbooksProgressionResource.
    /// </summary>
    [HttpGet("progression/runbooks/{runbookId}")]
    public async Task<RunbooksProgressionResource> GetRunbookProgression_Legacy(GetRunbookProgressionRequest request, CancellationToken cancellationToken)
        => (await mediator.Request<GetRunbookProgressionRequest, GetRunbookProgressionResponse>(request, cancellationToken)).Progression;

    /// <summary>
    /// The v1 suffix separates this full-response route from the legacy one on the same runbook
    /// path.
    /// </summary>
    [HttpGet("progression/runbooks/{runbookId}/v1")]
    public async Task<GetRunbookProgressionResponse> GetRunbookProgression(GetRunbookProgressionRequest request, CancellationToken cancellationToken)
        => await mediator.Request<GetRunbookProgressionRequest, GetRunbookProgressionResponse>(request, cancellationToken);
}
