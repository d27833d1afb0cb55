/*
 * Creates an API key for the user named in the route. It sends the command through the mediator
 * and returns the created-key resource the handler yields.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ApiKeys.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ApiKeys;

public class CreateUserApiKeyController : SystemScopedApiController
{
    readonly IMediator mediator;

    public CreateUserApiKeyController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The resource is returned directly rather than as a Created result, so no location header is
    /// set here.
    /// </summary>
    [HttpPost("users/{userId}/apikeys")]
    public async Task<ApiKeyCreatedResource> CreateUserApiKey(CreateUserApiKeyCommand command, CancellationToken cancellationToken)
        => await mediator.Do(command, cancellationToken);
}
