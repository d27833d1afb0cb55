/*
 * Response contract for ModifySubscriptionCommand, returning the subscription as it stands after
 * the handler's update; the protected constructor leaves it at its default.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Subscriptions.MessageContracts
{
    [MessageContract]
    public class ModifySubscriptionResponse
    {
        public ModifySubscriptionResponse(SubscriptionResource subscription)
        {
            Subscription = subscription;
        }

        protected ModifySubscriptionResponse()
        {
        }

        [Required] public SubscriptionResource Subscription { get; set; } = default!;
    }
}
