/*
 * Serves a step package's logo as a streamed file. The bound request goes to the mediator, and the
 * stream and content type it returns become the HTTP body. Two route shapes lead here.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.StepPackages;

namespace CalvaDor.Web.Controllers.StepPackages;

[ApiExplorerSettings(IgnoreApi = true)]
public class GetLogoController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetLogoController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("steps/{stepId}/{version}/logo")]
    [HttpGet("steps/deploymenttargets/{stepId}/{version}/logo")]
    [ResponseCache(Duration = 7 * 24 * 60 * 60, Location = ResponseCacheLocation.Any)]
    public async Task<FileStreamResult> GetLogo(GetLogoRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetLogoRequest, GetLogoResponse>(request, cancellationToken);
        return new FileStreamResult(response.Logo, response.ContentType);
    }
}
