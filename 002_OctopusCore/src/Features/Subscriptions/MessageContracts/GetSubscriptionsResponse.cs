/*
 * Response contract for GetSubscriptionsRequest, holding the matching subscriptions as a
 * ResourceCollection of subscription resources rather than a plain array.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Subscriptions.MessageContracts
{
    [MessageContract]
    public class GetSubscriptionsResponse
    {
        protected GetSubscriptionsResponse()
        {
        }

        public GetSubscriptionsResponse(ResourceCollection<SubscriptionResource> subscriptions)
        {
            Subscriptions = subscriptions;
        }

        [Required] public ResourceCollection<SubscriptionResource> Subscriptions { get; set; } = default!;
    }
}
