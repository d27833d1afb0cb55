/*
 * Returns a single API key of a user, addressed by user id and key id in the route. It passes the
 * request to the mediator and returns the key resource unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ApiKeys.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ApiKeys;

public class GetUserApiKeyByIdController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetUserApiKeyByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("users/{userId}/apikeys/{id}")]
    public async Task<ApiKeyResource> GetUserApiKeyById(GetUserApiKeyByIdRequest request, CancellationToken cancellationToken)
        => await mediator.Request(request, cancellationToken);
}
