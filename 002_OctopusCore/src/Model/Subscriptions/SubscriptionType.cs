/*
 * The only subscription kind is Event, which is also its zero value.
 */
namespace Octopus.Core.Model.Subscriptions
{
    public enum SubscriptionType
    {
        Event
    }
}
