/*
 * Exposes a system-scoped GET endpoint that lists platform hub accounts as a paginated collection,
 * sending the bound request to the mediator as a query.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Accounts.PlatformHub;

public class GetPlatformHubAccountsController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetPlatformHubAccountsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The StringDelimitedByCommaSupportEnabled attribute names AccountType, the request property
    /// its binder acts on. The page comes back from the mediator unchanged.
    /// </summary>
    [HttpGet("platformhub/accounts")]
    public async Task<PaginatedCollection<PlatformHubAccountResource>> GetPlatformHubAccounts([StringDelimitedByCommaSupportEnabled(nameof(GetPlatformHubAccountsRequest.AccountType))] GetPlatformHubAccountsRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request(request, cancellationToken);
    }
}
