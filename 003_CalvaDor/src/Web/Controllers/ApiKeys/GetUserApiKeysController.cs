/*
 * Lists a user's API keys through two routes that share one request type. The plain route returns
 * the resource collection from the mediator. The /v1 route wraps that same collection in a
 * response record nested in this controller.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ApiKeys.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.ApiKeys;

public class GetUserApiKeysController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetUserApiKeysController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("users/{userId}/apikeys")]
    public async Task<ResourceCollection<ApiKeyResource>> GetUserApiKeys(GetUserApiKeysRequest request, CancellationToken cancellationToken)
        => await mediator.Request(request, cancellationToken);

    /// <summary>
    /// Despite the _Legacy suffix, this is the /v1 route. It awaits the same collection as the
    /// plain route and wraps it in the record below.
    /// </summary>
    [HttpGet("users/{userId}/apikeys/v1")]
    public async Task<GetUserApiKeysResponse> GetUserApiKeys_Legacy(GetUserApiKeysRequest request, CancellationToken cancellationToken)
        => new(await mediator.Request(request, cancellationToken));

    /// <summary>
    /// A nested record tagged MessageContract that gives the /v1 body a single ApiKeys member
    /// holding the collection.
    /// </summary>
    [MessageContract]
    public record GetUserApiKeysResponse(ResourceCollection<ApiKeyResource> ApiKeys);
}
