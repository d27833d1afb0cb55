/*
 * Response contract for subscription creation, holding the created subscription as a resource; the
 * protected constructor leaves Subscription null.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Subscriptions.MessageContracts
{
    [MessageContract]
    public class CreateSubscriptionResponse
    {
        public CreateSubscriptionResponse(SubscriptionResource subscription)
        {
            Subscription = subscription;
        }

        protected CreateSubscriptionResponse() { }

        [Required] public SubscriptionResource? Subscription { get; set; }
    }
}
