/*
 * Deletes a library variable set by loading it from the document store with the command's id and
 * then removing it. An empty response signals that the removal completed.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.LibraryVariableSets.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.LibraryVariableSets
{
    public class DeleteLibraryVariableSetCommandHandler : IHandleCommand<DeleteLibraryVariableSetCommand, DeleteLibraryVariableSetResponse>
    {
        readonly IDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;

        public DeleteLibraryVariableSetCommandHandler(IDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore)
        {
            this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
        }

        public async Task<DeleteLibraryVariableSetResponse> Handle(DeleteLibraryVariableSetCommand command, CancellationToken cancellationToken)
        {
            // The set is fetched first because Remove takes the loaded document, not just its id.
            var libraryVariableSet = await libraryVariableSetDocumentStore.GetAsync(command.Id.Value, cancellationToken);
            // The third argument is passed as true.
            await libraryVariableSetDocumentStore.Remove(libraryVariableSet, cancellationToken, true);
            return new DeleteLibraryVariableSetResponse();
        }
    }
}
