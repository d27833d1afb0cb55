/*
 * Fetches a runbook run by id from the document store and maps it to its API resource, without any
 * project or persistence check.
 */
using Octopus.Core.Features.Runbooks.Mapping;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Runbooks;

public class GetRunbookRunByIdRequestHandler(IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocStore)
    :
        IHandleRequest<GetRunbookRunByIdRequest, GetRunbookRunByIdResponse>
{
    public async Task<GetRunbookRunByIdResponse> Handle(GetRunbookRunByIdRequest request, CancellationToken cancellationToken)
    {
        // Nothing checks for null afterwards, so whatever GetAsync returns is mapped directly.
        var runbookRun = await runbookRunDocStore.GetAsync(request.Id.Value, cancellationToken);

        var resource = runbookRun.ToRunbookRunResource();

        return new GetRunbookRunByIdResponse(resource);
    }
}
