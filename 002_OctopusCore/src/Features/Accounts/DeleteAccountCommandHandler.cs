/*
 * Deletes an account by id. It loads the account, removes it from the store, then publishes an
 * account-deleted domain event carrying the loaded account. Publishing waits until removal has
 * completed, so an exception from the load or the removal means no event is sent.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Features.Accounts.Events;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Accounts
{
    public class DeleteAccountCommandHandler :
        IHandleCommand<DeleteAccountCommand, DeleteAccountResponse>
    {
        readonly IDocumentStore<SpaceAccount, string> accountDocumentStore;
        readonly IDomainEventBroker domainEventBroker;

        public DeleteAccountCommandHandler(
            IDocumentStore<SpaceAccount, string> accountDocumentStore,
            IDomainEventBroker domainEventBroker
        )
        {
            this.accountDocumentStore = accountDocumentStore;
            this.domainEventBroker = domainEventBroker;
        }

        public async Task<DeleteAccountResponse> Handle(DeleteAccountCommand command, CancellationToken cancellationToken)
        {
            var account = await accountDocumentStore.GetAsync(command.Id.Value, cancellationToken);
            await accountDocumentStore.Remove(account, cancellationToken, true);
            // Handlers of this event receive the account object as it was loaded before removal.
            await domainEventBroker.Publish(new AccountDeletedDomainEvent(account), cancellationToken);
            return new DeleteAccountResponse();
        }
    }
}
