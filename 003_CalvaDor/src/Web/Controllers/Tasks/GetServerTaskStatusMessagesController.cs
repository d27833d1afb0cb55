/*
 * Serves GET tasks/{id}/status/messages by forwarding the bound request to the mediator as a
 * query. It returns the GetServerTaskStatusMessagesResponse as-is, without unwrapping a property
 * from it the way most of the other task controllers do.
 */
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Tasks;

public class GetServerTaskStatusMessagesController : MixedScopedApiController
{
    readonly IMediator mediator;
    public GetServerTaskStatusMessagesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("tasks/{id}/status/messages")]
    public async Task<GetServerTaskStatusMessagesResponse> GetServerTaskStatusMessages(GetServerTaskStatusMessagesRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetServerTaskStatusMessagesRequest, GetServerTaskStatusMessagesResponse>(request, cancellationToken);
    }
}
