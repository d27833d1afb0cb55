/*
 * Serves an experimental GET of platformhub/accounts/{id} on the SystemScopedApiController base.
 * It hands the bound GetPlatformHubAccountByIdRequest to the mediator's Request and returns the
 * PlatformHubAccountResource it produces unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Accounts.PlatformHub.Api;

[ExperimentalApi]
public class GetPlatformHubAccountByIdController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetPlatformHubAccountByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/accounts/{id}")]
    public async Task<PlatformHubAccountResource> GetPlatformHubAccountById(GetPlatformHubAccountByIdRequest request, CancellationToken cancellationToken)
    {
        // Reads go through Request rather than Do, which the create, modify and delete account
        // controllers use for their commands.
        return await mediator.Request<GetPlatformHubAccountByIdRequest, PlatformHubAccountResource>(request, cancellationToken);
    }
}
