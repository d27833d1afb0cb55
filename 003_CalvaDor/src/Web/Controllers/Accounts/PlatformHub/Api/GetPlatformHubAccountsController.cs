/*
 * Lists accounts for an experimental GET of platformhub/accounts on the SystemScopedApiController
 * base. The collection route has no id segment. The action forwards the bound
 * GetPlatformHubAccountsRequest to the mediator and returns its PaginatedCollection of
 * PlatformHubAccountResource directly.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Accounts.PlatformHub.Api;

[ExperimentalApi]
public class GetPlatformHubAccountsController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetPlatformHubAccountsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/accounts")]
    public async Task<PaginatedCollection<PlatformHubAccountResource>> GetPlatformHubAccounts(GetPlatformHubAccountsRequest request, CancellationToken cancellationToken)
    {
        // The controller adds nothing to the collection; any paging comes from the request
        // handler's result.
        return await mediator.Request<GetPlatformHubAccountsRequest, PaginatedCollection<PlatformHubAccountResource>>(request, cancellationToken);
    }
}
