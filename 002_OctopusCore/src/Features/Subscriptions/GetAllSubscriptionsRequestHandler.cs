/*
 * Returns every stored subscription sorted by name, mapped to resources in a single array, with no
 * paging or filtering.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Subscriptions.Mapping;
using Octopus.Core.Features.Subscriptions.MessageContracts;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Subscriptions
{
    public class GetAllSubscriptionsRequestHandler : IHandleRequest<GetAllSubscriptionsRequest, GetAllSubscriptionsResponse>
    {
        readonly IReadOnlyDocumentStore<Subscription, string> subscriptionDocumentStore;

        public GetAllSubscriptionsRequestHandler(IReadOnlyDocumentStore<Subscription, string> subscriptionDocumentStore)
        {
            this.subscriptionDocumentStore = subscriptionDocumentStore;
        }

        public async Task<GetAllSubscriptionsResponse> Handle(GetAllSubscriptionsRequest request, CancellationToken cancellationToken)
        {
            // The sort is part of the query passed to ToListAsync, so results arrive already
            // ordered by name. An empty store yields an empty array.
            var allSubscriptions = await subscriptionDocumentStore.Query().OrderBy(x => x.Name).ToListAsync(cancellationToken);
            // Each model is converted with the same ToSubscriptionResource mapping that the create
            // and get-by-id handlers use.
            return new GetAllSubscriptionsResponse(allSubscriptions.Select(s => s.ToSubscriptionResource()).ToArray());
        }
    }
}
