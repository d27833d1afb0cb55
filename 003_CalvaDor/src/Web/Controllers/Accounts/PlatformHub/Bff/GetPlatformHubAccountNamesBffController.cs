/*
 * Exposes a space-scoped BFF GET endpoint that sends a bound GetPlatformHubAccountNamesBffRequest
 * to the mediator as a query and returns the names response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts.Bff;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Accounts.PlatformHub.Bff;

public class GetPlatformHubAccountNamesBffController : SpaceScopedBffController
{
    private readonly IMediator mediator;

    public GetPlatformHubAccountNamesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The StringDelimitedByCommaSupportEnabled attribute names the request's Ids property for its
    /// binder. The request is then sent with mediator.Request, as a read.
    /// </summary>
    [HttpGet("platformhub/accounts/names")]
    public async Task<GetPlatformHubAccountNamesBffResponse> GetPlatformHubAccountNamesBff(
        [StringDelimitedByCommaSupportEnabled(nameof(GetPlatformHubAccountNamesBffRequest.Ids))]GetPlatformHubAccountNamesBffRequest request, 
        CancellationToken cancellationToken)
    {
        return await mediator.Request(request, cancellationToken);
    }
}
