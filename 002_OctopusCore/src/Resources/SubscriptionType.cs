/*
 * Single-member enum; Event is 0, so any unset SubscriptionType also reads as Event.
 */
namespace Octopus.Core.Resources;

public enum SubscriptionType
{
    Event
}
