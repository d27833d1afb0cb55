/*
 * Handles an experimental PUT to platformhub/accounts/{id} on the SystemScopedApiController base.
 * It sends the bound ModifyPlatformHubAccountCommand through the mediator's Do and returns the
 * ModifyPlatformHubAccountResponse as the action result.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Accounts.PlatformHub.Api;

[ExperimentalApi]
public class ModifyPlatformHubAccountController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ModifyPlatformHubAccountController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPut("platformhub/accounts/{id}")]
    public async Task<ModifyPlatformHubAccountResponse> ModifyPlatformHubAccount(ModifyPlatformHubAccountCommand command, CancellationToken cancellationToken)
    {
        // The delete and get-by-id endpoints use the same {id} route template, so only the HTTP
        // verb, PUT, sends a request to this action.
        return await mediator.Do<ModifyPlatformHubAccountCommand, ModifyPlatformHubAccountResponse>(command, cancellationToken);
    }
}
