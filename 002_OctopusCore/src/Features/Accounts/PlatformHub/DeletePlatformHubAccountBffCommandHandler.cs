/*
 * Deletes a PlatformHub account by loading it by the command's id and handing the loaded document
 * to the store's Remove, then returns an empty response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Accounts.PlatformHub
{
    public class DeletePlatformHubAccountBffCommandHandler : IHandleCommand<DeletePlatformHubAccountBffCommand, DeletePlatformHubAccountBffResponse>
    {
        readonly IDocumentStore<PlatformHubAccount, string> accountDocumentStore;

        public DeletePlatformHubAccountBffCommandHandler(IDocumentStore<PlatformHubAccount, string> accountDocumentStore)
        {
            this.accountDocumentStore = accountDocumentStore;
        }

        public async Task<DeletePlatformHubAccountBffResponse> Handle(DeletePlatformHubAccountBffCommand command, CancellationToken cancellationToken)
        {
            // The raw string inside the AccountId is the store key.
            var existingAccount = await accountDocumentStore.GetAsync(command.Id.Value, cancellationToken);
            // Remove takes the document returned by GetAsync, so the load must come first.
            await accountDocumentStore.Remove(existingAccount, cancellationToken, true);
            return new DeletePlatformHubAccountBffResponse();
        }
    }
}
