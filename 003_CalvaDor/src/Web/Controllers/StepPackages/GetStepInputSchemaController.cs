/*
 * Exposes an HTTP GET endpoint that serves a step package's input schema for a given step id and
 * version. Two routes, one under steps/ and one under steps/deploymenttargets/, bind to the same
 * request type. The mediator returns the schema text and its content type, and the action writes
 * both verbatim as a ContentResult.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.StepPackages;

namespace CalvaDor.Web.Controllers.StepPackages;

[ApiExplorerSettings(IgnoreApi = true)]
public class GetStepInputSchemaController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetStepInputSchemaController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The duration 60*60*24*7 is 604800 seconds, one week. Location Any lets shared caches as well
    /// as browsers keep the response, so a schema that changes under the same stepId and version
    /// can stay stale for up to a week.
    /// </summary>
    [ResponseCache(Location = ResponseCacheLocation.Any, Duration = 60 * 60 * 24 * 7)]
    [HttpGet("steps/{stepId}/{version}/schema")]
    [HttpGet("steps/deploymenttargets/{stepId}/{version}/schema")]
    public async Task<ContentResult> GetStepInputSchema(GetStepInputSchemaRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetStepInputSchemaRequest, GetStepInputSchemaResponse>(request, cancellationToken);
        
        return new ContentResult
        {
            Content = response.Content,
            ContentType = response.ContentType
        };
    }
}
