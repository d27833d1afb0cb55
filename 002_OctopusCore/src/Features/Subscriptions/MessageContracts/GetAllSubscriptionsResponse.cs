/*
 * Response contract carrying the subscriptions of a space as a plain array. The protected
 * constructor leaves the array at its default, while the public one stores the given array.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Subscriptions.MessageContracts
{
    [MessageContract]
    public class GetAllSubscriptionsResponse
    {
        protected GetAllSubscriptionsResponse()
        {
        }

        public GetAllSubscriptionsResponse(SubscriptionResource[] subscriptions)
        {
            Subscriptions = subscriptions;
        }
        
        [Required] public SubscriptionResource[] Subscriptions { get; set; } = default!;
    }
}
