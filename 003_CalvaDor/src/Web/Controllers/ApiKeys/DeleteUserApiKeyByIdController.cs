/*
 * Deletes one API key of a user, with both the user and the key identified in the route. It sends
 * the delete command through the mediator and returns the handler's response object.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ApiKeys.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ApiKeys;

public class DeleteUserApiKeyByIdController : SystemScopedApiController
{
    readonly IMediator mediator;

    public DeleteUserApiKeyByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpDelete("users/{userId}/apikeys/{id}")]
    public async Task<DeleteUserApiKeyByIdResponse> DeleteUserApiKeyById(DeleteUserApiKeyByIdCommand command, CancellationToken cancellationToken)
        => await mediator.Do(command, cancellationToken);
}
