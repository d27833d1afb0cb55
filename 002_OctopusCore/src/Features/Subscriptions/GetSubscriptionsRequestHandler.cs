/*
 * Serves one page of subscriptions. It reads skip and take from the request, narrows the query by
 * the requested ids and partial name, and sorts by name. It then fetches the page together with a
 * count and wraps the mapped page in a paginated collection tied to the space's subscription index
 * route.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Subscriptions.Mapping;
using Octopus.Core.Features.Subscriptions.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Subscriptions
{
    class GetSubscriptionsRequestHandler : IHandleRequest<GetSubscriptionsRequest, GetSubscriptionsResponse>
    {

        private readonly IReadOnlyDocumentStore<Subscription, string> subscriptionDocumentStore;

        public GetSubscriptionsRequestHandler(IReadOnlyDocumentStore<Subscription, string> subscriptionDocumentStore)
        {
            this.subscriptionDocumentStore = subscriptionDocumentStore;
        }
        public async Task<GetSubscriptionsResponse> Handle(GetSubscriptionsRequest request, CancellationToken cancellationToken)
        {
            // The same skip and take values drive both the fetch and the paginated collection, so
            // the page contents and paging details agree.
            var (skip, take) = request.GetPaginationValues();
            // The filters come before OrderBy and paging, so skip and take step through the
            // filtered, name-sorted list.
            var (subscriptions, count) = await subscriptionDocumentStore.Query()
                .FilterByIds(request.Ids.ToArray())
                .FilterByPartialName(request.PartialName)
                .OrderBy(x => x.Name)
                .ToListWithCountAsync(skip, take, cancellationToken);

            return new GetSubscriptionsResponse(subscriptions.Select(s => s.ToSubscriptionResource()).ToPaginatedCollection(
                Route.Api.ForSpace(request.SpaceId).Subscriptions.Index, skip, take, count, request));
        }
    }
}
