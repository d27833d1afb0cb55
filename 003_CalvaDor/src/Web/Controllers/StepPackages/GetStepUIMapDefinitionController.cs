/*
 * Exposes an HTTP GET endpoint that serves the ui.js.map source map matching the ui.js script
 * served by GetStepUIDefinitionController, on the same stepId and version routes. It streams the
 * mediator's content and content type back as a FileStreamResult.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.StepPackages;

namespace CalvaDor.Web.Controllers.StepPackages;

[ApiExplorerSettings(IgnoreApi = true)]
public class GetStepUIMapDefinitionController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetStepUIMapDefinitionController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Applies the same one-week (604800-second) public caching as ui.js and the schema.
    /// </summary>
    [ResponseCache(Location = ResponseCacheLocation.Any, Duration = 60 * 60 * 24 * 7)]
    [HttpGet("steps/{stepId}/{version}/ui.js.map")]
    [HttpGet("steps/deploymenttargets/{stepId}/{version}/ui.js.map")]
    public async Task<FileStreamResult> GetStepUIMapDefinition(GetStepUIMapDefinitionRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetStepUIMapDefinitionRequest, GetStepUIMapDefinitionResponse>(request, cancellationToken);
        
        // The framework disposes this stream after the response is written.
        return new FileStreamResult(response.Content, response.ContentType);
    }
}
