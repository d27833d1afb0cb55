/*
 * Empty response contract for DeleteSubscriptionCommand; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Subscriptions.MessageContracts
{
    [MessageContract]
    public class DeleteSubscriptionResponse
    {
    }
}
