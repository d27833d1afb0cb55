/*
 * Exposes an HTTP GET endpoint that serves a step package's ui.js script for a step id and
 * version, under both the steps/ and steps/deploymenttargets/ routes. The mediator returns a
 * content stream and a content type, and the action streams them back as a FileStreamResult.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.StepPackages;

namespace CalvaDor.Web.Controllers.StepPackages;

[ApiExplorerSettings(IgnoreApi = true)]
public class GetStepUIDefinitionController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetStepUIDefinitionController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Uses the same one-week (604800-second) public caching as the schema endpoint.
    /// </summary>
    [ResponseCache(Location = ResponseCacheLocation.Any, Duration = 60 * 60 * 24 * 7)]
    [HttpGet("steps/{stepId}/{version}/ui.js")]
    [HttpGet("steps/deploymenttargets/{stepId}/{version}/ui.js")]
    public async Task<FileStreamResult> GetStepUIDefinition(GetStepUIDefinitionRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetStepUIDefinitionRequest, GetStepUIDefinitionResponse>(request, cancellationToken);
        
        // ASP.NET Core disposes the stream after writing it, so the handler has to hand over a
        // stream that nothing else still uses.
        return new FileStreamResult(response.Content, response.ContentType);
    }
}
