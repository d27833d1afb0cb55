/*
 * Handles an experimental POST to platformhub/accounts on the SystemScopedApiController base. It
 * passes the bound CreatePlatformHubAccountCommand to the mediator's Do and wraps the response
 * together with a location for the new account.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Accounts.PlatformHub.Api;

[ExperimentalApi]
public class CreatePlatformHubAccountController : SystemScopedApiController
{
    readonly IMediator mediator;

    public CreatePlatformHubAccountController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("platformhub/accounts")]
    public async Task<CreatedResult<CreatePlatformHubAccountResponse>> CreatePlatformHubAccount(CreatePlatformHubAccountCommand command, CancellationToken cancellationToken)
    {
        var result = await mediator.Do<CreatePlatformHubAccountCommand, CreatePlatformHubAccountResponse>(command, cancellationToken);
        // The location is a relative path, with no leading slash, built from the response Id: an
        // Id of abc gives api/platformhub/accounts/abc, and the same response object becomes the
        // body.
        return new CreatedResult<CreatePlatformHubAccountResponse>($"api/platformhub/accounts/{result.Id}", result);
    }
}
