/*
 * Serves a GET for per-template configuration summaries at a git reference, passing the bound
 * request to the mediator and returning its response unchanged.
 */
#nullable enable

using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Extensions;
using System.Threading;

namespace CalvaDor.Web.Controllers.ProcessTemplates;

/// <summary>
/// ExperimentalApi appears on this controller alone among those here.
/// </summary>
[ExperimentalApi]
public class GetProcessTemplateSummariesController : SystemScopedApiController
{
    private readonly IMediator mediator;

    public GetProcessTemplateSummariesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    // Get the summary of configuration for each process template
    [HttpGet("platformhub/{gitRef}/processtemplates/summaries")]
    public async Task<GetProcessTemplateSummariesResponse> GetProcessTemplateSummaries(GetProcessTemplateSummariesRequest request, CancellationToken cancellationToken)
    {
        // The result sits in a local only to be returned, with no change in between.
        var summaries = await mediator.Request<GetProcessTemplateSummariesRequest,GetProcessTemplateSummariesResponse>(request, cancellationToken);

        return summaries;
    }
}
