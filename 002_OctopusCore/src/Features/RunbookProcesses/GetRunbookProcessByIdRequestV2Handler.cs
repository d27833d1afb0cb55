/*
 * Loads a runbook process from the document store by its database id and turns it into the V2
 * resource with the injected resource creator; the lookup uses only the request's Id.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.RunbookProcesses.Mapping;
using Octopus.Core.Features.RunbookProcesses.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.RunbookProcesses
{
    public class GetRunbookProcessByIdRequestV2Handler(
        IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
        ICreateRunbookProcessV2ResourceFromRunbookProcess resourceCreator)
        : IHandleRequest<GetRunbookProcessByIdRequestV2, GetRunbookProcessByIdResponseV2>
    {
        public async Task<GetRunbookProcessByIdResponseV2> Handle(GetRunbookProcessByIdRequestV2 request, CancellationToken cancellationToken)
        {
            // The raw id value is wrapped as a RunbookProcessDatabaseId, the database form of the
            // store's RunbookProcessIdentifier key.
            var runbookProcess = await runbookProcessStore.GetAsync(new RunbookProcessDatabaseId(request.Id.Value), cancellationToken);

            return new GetRunbookProcessByIdResponseV2(resourceCreator.Create(runbookProcess));
        }
    }
}
