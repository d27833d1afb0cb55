/*
 * Exposes a system-scoped GET endpoint at platformhub/accounts/{id} that sends a bound
 * GetPlatformHubAccountByIdRequest to the mediator and returns the resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Accounts.PlatformHub;

public class GetPlatformHubAccountByIdController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetPlatformHubAccountByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The result type is nullable, and whatever the mediator returns, null included, is passed
    /// straight back.
    /// </summary>
    [HttpGet("platformhub/accounts/{id}")]
    public async Task<PlatformHubAccountResource?> GetPlatformHubAccountById(GetPlatformHubAccountByIdRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request(request, cancellationToken);
    }
}
