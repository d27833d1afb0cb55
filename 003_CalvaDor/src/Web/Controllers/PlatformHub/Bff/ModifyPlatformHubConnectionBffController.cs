/*
 * Updates the platformhub/version-control settings for the SystemScopedBffController layer. It
 * sends the bound ModifyPlatformHubConnectionBffCommand through the mediator's Do and returns the
 * ModifyPlatformHubConnectionBffResponse as the action result.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.PlatformHub.Bff;

public class ModifyPlatformHubConnectionBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public ModifyPlatformHubConnectionBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPut("platformhub/version-control")]
    public async Task<ModifyPlatformHubConnectionBffResponse> ModifyPlatformHubConnectionBff(ModifyPlatformHubConnectionBffCommand command, CancellationToken cancellationToken)
    {
        // Do is used here, as for other changes, while the GET on this same path goes through
        // Request.
        return await mediator.Do<ModifyPlatformHubConnectionBffCommand, ModifyPlatformHubConnectionBffResponse>(command, cancellationToken);
    }
}
