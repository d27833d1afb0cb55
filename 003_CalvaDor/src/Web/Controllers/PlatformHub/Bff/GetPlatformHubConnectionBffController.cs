/*
 * Reads the platformhub/version-control settings for the SystemScopedBffController layer. It sends
 * the bound GetPlatformHubConnectionBffRequest to the mediator's Request and returns the
 * GetPlatformHubConnectionBffResponse unchanged.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.PlatformHub.Bff;

public class GetPlatformHubConnectionBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetPlatformHubConnectionBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// ModifyPlatformHubConnectionBffController uses the same path. A GET reaches this action and a
    /// PUT reaches the other one.
    /// </summary>
    [HttpGet("platformhub/version-control")]
    public async Task<GetPlatformHubConnectionBffResponse> GetPlatformHubConnectionBff(
        GetPlatformHubConnectionBffRequest request,
        CancellationToken cancellationToken)
    {
        return await mediator.Request<GetPlatformHubConnectionBffRequest, GetPlatformHubConnectionBffResponse>(request, cancellationToken);
    }
}
