/*
 * Answers the project-scoped list request by handing a plain GetRunbookProcessesRequest to the
 * mediator and returning that response's collection. Listing, mapping and paging all happen in the
 * handler that receives the inner request.
 */
using Octopus.Core.Persistence;
using Octopus.Core.Features.RunbookProcesses.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.RunbookProcesses;

internal class GetRunbookProcessesWithProjectIdRequestHandler : IHandleRequest<GetRunbookProcessesWithProjectIdRequest, GetRunbookProcessesWithProjectIdResponse>
{
    readonly IMediator mediator;

    public GetRunbookProcessesWithProjectIdRequestHandler(IMediator mediator)
    {
        this.mediator = mediator;
    }

    public async Task<GetRunbookProcessesWithProjectIdResponse> Handle(GetRunbookProcessesWithProjectIdRequest request, CancellationToken cancellationToken)
    {
        // Only SpaceId, Skip and Take are copied into the inner request.
        var getRunbookProcessesRequest = new GetRunbookProcessesRequest(request.SpaceId)
        {
            Skip = request.Skip,
            Take = request.Take
        };
        var response = await mediator.Request(getRunbookProcessesRequest, cancellationToken);

        // The collection, including its paging links, is passed on unchanged.
        return new GetRunbookProcessesWithProjectIdResponse(response.RunbookProcesses);
    }
}
