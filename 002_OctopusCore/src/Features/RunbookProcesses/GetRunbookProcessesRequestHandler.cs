/*
 * Serves a paged list of runbook processes. The handler reads paging values from the request and
 * queries the store in Id order. It maps each record to an API resource with the injected creator,
 * then wraps the page in a paginated collection whose links start from the space's runbook process
 * index route.
 */
using Octopus.Core.Features.RunbookProcesses.MessageContracts;
using Octopus.Core.Features.RunbookProcesses.Mapping;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Projects;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.RunbookProcesses;

internal class GetRunbookProcessesRequestHandler : IHandleRequest<GetRunbookProcessesRequest, GetRunbookProcessesResponse>
{
    readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;
    readonly ICreateRunbookProcessResourceFromRunbookProcess resourceCreator;

    public GetRunbookProcessesRequestHandler(IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore, ICreateRunbookProcessResourceFromRunbookProcess resourceCreator)
    {
        this.runbookProcessStore = runbookProcessStore;
        this.resourceCreator = resourceCreator;
    }

    public async Task<GetRunbookProcessesResponse> Handle(GetRunbookProcessesRequest request, CancellationToken cancellationToken)
    {
        // Turns the request's optional Skip and Take into the pair used for both the query and the
        // collection links, so the two always agree.
        var (skip, take) = request.GetPaginationValues();

        // Ordering by Id gives the same sequence on every call, so pages do not overlap or skip
        // rows. With skip 20 and take 10 the query returns the 21st to 30th processes.
        var (runbookProcesses, count) = await runbookProcessStore.Query().OrderBy(r => r.Id).ToListWithCountAsync(skip, take, cancellationToken);

        // The request is passed in as well, so the paginated collection can draw on its values
        // when building links.
        return new GetRunbookProcessesResponse(
            runbookProcesses.Select(r => resourceCreator.Create(r))
                .ToPaginatedCollection(
                    Route.Api.ForSpace(request.SpaceId).RunbookProcesses.Index,
                    skip, take, count, request));
    }
}
