/*
 * Handles an experimental DELETE to platformhub/accounts/{id} on the SystemScopedApiController
 * base. It sends the bound DeletePlatformHubAccountCommand through the mediator's Do and returns
 * the DeletePlatformHubAccountResponse as the action result.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Accounts.PlatformHub.Api;

[ExperimentalApi]
public class DeletePlatformHubAccountController : SystemScopedApiController
{
    /// <summary>
    /// This is the only dependency, set once in the constructor; the controller keeps no other
    /// state between requests.
    /// </summary>
    readonly IMediator mediator;

    public DeletePlatformHubAccountController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpDelete("platformhub/accounts/{id}")]
    public async Task<DeletePlatformHubAccountResponse> DeletePlatformHubAccount(DeletePlatformHubAccountCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do<DeletePlatformHubAccountCommand, DeletePlatformHubAccountResponse>(command, cancellationToken);
    }
}
