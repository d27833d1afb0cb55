/*
 * Response contract returning one subscription as a resource. Subscription starts at its default
 * until the public constructor sets it, and it is marked Required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Subscriptions.MessageContracts
{
    [MessageContract]
    public class GetSubscriptionByIdResponse
    {
        protected GetSubscriptionByIdResponse()
        {
        }

        public GetSubscriptionByIdResponse(SubscriptionResource subscription)
        {
            Subscription = subscription;
        }

        [Required] public SubscriptionResource Subscription { get; set; } = default!;
    }
}
