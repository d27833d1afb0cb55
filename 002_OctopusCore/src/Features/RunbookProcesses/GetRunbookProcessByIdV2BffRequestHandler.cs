/*
 * Serves a BFF request for one runbook process by its id. The handler wraps the request's id value
 * in a database id, loads the process from a read-only document store, and maps it to a resource
 * through the injected creator, which becomes the response's payload.
 */
using Octopus.Core.Features.RunbookProcesses.Mapping;
using Octopus.Core.Features.RunbookProcesses.Bff.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.RunbookProcesses;

public class GetRunbookProcessByIdV2BffRequestHandler : IHandleRequest<GetRunbookProcessByIdV2BffRequest, GetRunbookProcessByIdV2BffResponse>
{
    private readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;
    private readonly ICreateRunbookProcessResourceFromRunbookProcess resourceCreator;

    public GetRunbookProcessByIdV2BffRequestHandler(IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore, ICreateRunbookProcessResourceFromRunbookProcess resourceCreator)
    {
        this.runbookProcessStore = runbookProcessStore;
        this.resourceCreator = resourceCreator;
    }

    public async Task<GetRunbookProcessByIdV2BffResponse> Handle(GetRunbookProcessByIdV2BffRequest request, CancellationToken cancellationToken)
    {
        // Only the raw Value of the request id is reused here. It is wrapped again as a
        // RunbookProcessDatabaseId, the key type the store is read by.
        var runbookProcess = await runbookProcessStore.GetAsync(new RunbookProcessDatabaseId(request.Id.Value), cancellationToken);
        return new GetRunbookProcessByIdV2BffResponse(resourceCreator.Create(runbookProcess));
    }
}
