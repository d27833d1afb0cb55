/*
 * Deletes a subscription by loading it from the store with the command's id and passing the loaded
 * document to Remove, then returns an empty response.
 */
using Octopus.Core.Features.Subscriptions.MessageContracts;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Subscriptions
{
    public class DeleteSubscriptionCommandHandler : IHandleCommand<DeleteSubscriptionCommand, DeleteSubscriptionResponse>
    {
        readonly IDocumentStore<Subscription, string> subscriptionDocumentStore;

        public DeleteSubscriptionCommandHandler(IDocumentStore<Subscription, string> subscriptionDocumentStore)
        {
            this.subscriptionDocumentStore = subscriptionDocumentStore;
        }

        public async Task<DeleteSubscriptionResponse> Handle(DeleteSubscriptionCommand command, CancellationToken cancellationToken)
        {
            // Id.Value unwraps the typed id to the store's string key. What happens when no
            // document has that key is decided by GetAsync, before Remove is called.
            var subscription = await subscriptionDocumentStore.GetAsync(command.Id.Value, cancellationToken);
            await subscriptionDocumentStore.Remove(subscription, cancellationToken);
            return new DeleteSubscriptionResponse();
        }
    }
}
