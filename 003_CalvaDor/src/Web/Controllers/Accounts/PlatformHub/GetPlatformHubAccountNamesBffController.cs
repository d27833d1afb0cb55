/*
 * Gives the SpaceScopedBffController layer a GET of platformhub/accounts/names. The bound
 * GetPlatformHubAccountNamesBffRequest is handed to the mediator's Request, and the
 * GetPlatformHubAccountNamesBffResponse is returned unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Accounts.PlatformHub;

public class GetPlatformHubAccountNamesBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetPlatformHubAccountNamesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/accounts/names")]
    public async Task<GetPlatformHubAccountNamesBffResponse> GetPlatformHubAccountNamesBff(
        [StringDelimitedByCommaSupportEnabled(nameof(GetPlatformHubAccountNamesBffRequest.Ids))]
        GetPlatformHubAccountNamesBffRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetPlatformHubAccountNamesBffRequest, GetPlatformHubAccountNamesBffResponse>(request, cancellationToken);
    }
}
