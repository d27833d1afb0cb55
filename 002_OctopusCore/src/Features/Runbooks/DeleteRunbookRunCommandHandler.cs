/*
 * Deletes a single runbook run by id, loading it from the string-keyed document store and removing
 * it.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.Runbooks
{
    public class DeleteRunbookRunCommandHandler : IHandleCommand<DeleteRunbookRunCommand, DeleteRunbookRunResponse>
    {
        readonly IDocumentStore<RunbookRun, string> runbookRunDocStore;

        public DeleteRunbookRunCommandHandler(IDocumentStore<RunbookRun, string> runbookRunDocStore)
        {
            this.runbookRunDocStore = runbookRunDocStore;
        }

        public async Task<DeleteRunbookRunResponse> Handle(DeleteRunbookRunCommand command, CancellationToken cancellationToken)
        {
            // The command's id is unwrapped to its string Value to match the store's key type.
            var runbookRun = await runbookRunDocStore.GetAsync(command.Id.Value, cancellationToken);

            // Removal passes true as its third argument, the same call the by-project handler
            // makes.
            await runbookRunDocStore.Remove(
                runbookRun,
                cancellationToken,
                true
            );

            return new DeleteRunbookRunResponse();
        }
    }
}
