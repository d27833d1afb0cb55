/*
 * BFF endpoint that returns API keys through the mediator unchanged. ApiExplorerSettings with
 * IgnoreApi set to true keeps it out of generated API descriptions such as the OpenAPI document.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ApiKeys.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ApiKeys.Bff;

[ApiExplorerSettings(IgnoreApi = true)]
public class GetApiKeysBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetApiKeysBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("apikeys")]
    public async Task<GetApiKeysBffResponse> GetApiKeysBff(GetApiKeysBffRequest request, CancellationToken cancellationToken)
        => await mediator.Request(request, cancellationToken);
}
