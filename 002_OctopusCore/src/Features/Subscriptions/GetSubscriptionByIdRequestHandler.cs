/*
 * Loads one subscription by the request's id and returns it mapped to a resource.
 */
using Octopus.Core.Features.Subscriptions.Mapping;
using Octopus.Core.Features.Subscriptions.MessageContracts;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Subscriptions
{
    public class GetSubscriptionByIdRequestHandler : IHandleRequest<GetSubscriptionByIdRequest, GetSubscriptionByIdResponse>
    {
        readonly IReadOnlyDocumentStore<Subscription, string> subscriptions;

        public GetSubscriptionByIdRequestHandler(IReadOnlyDocumentStore<Subscription, string> subscriptionDocumentStore)
        {
            subscriptions = subscriptionDocumentStore;
        }

        public async Task<GetSubscriptionByIdResponse> Handle(GetSubscriptionByIdRequest request, CancellationToken cancellationToken)
        {
            // request.Id.Value supplies the store's string key, and the loaded model is passed
            // straight to the resource mapping.
            var subscription = await subscriptions.GetAsync(request.Id.Value, cancellationToken);
            return new GetSubscriptionByIdResponse(subscription.ToSubscriptionResource());
        }
    }
}
