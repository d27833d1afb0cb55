/*
 * Deletes a single runbook run by its id: it loads the run from the document store, removes it,
 * and returns an empty response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.Runbooks
{
    public class DeleteRunbookRunByProjectCommandHandler : IHandleCommand<DeleteRunbookRunByProjectCommand, DeleteRunbookRunByProjectResponse>
    {
        readonly IDocumentStore<RunbookRun, string> runbookRunDocStore;

        public DeleteRunbookRunByProjectCommandHandler(IDocumentStore<RunbookRun, string> runbookRunDocStore)
        {
            this.runbookRunDocStore = runbookRunDocStore;
        }

        public async Task<DeleteRunbookRunByProjectResponse> Handle(DeleteRunbookRunByProjectCommand command, CancellationToken cancellationToken)
        {
            // The store is keyed by string, so the command's id is unwrapped to its Value.
            var runbookRun = await runbookRunDocStore.GetAsync(command.Id.Value, cancellationToken);

            // The third argument passes true, exactly as DeleteRunbookRunCommandHandler does; the
            // response carries no data.
            await runbookRunDocStore.Remove(
                runbookRun,
                cancellationToken,
                true
            );

            return new DeleteRunbookRunByProjectResponse();
        }
    }
}
