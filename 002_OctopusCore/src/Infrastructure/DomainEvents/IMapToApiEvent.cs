/*
 * Domain events that convert themselves into an API event; by default they publish to the message
 * bus only.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.DomainEvents;

public interface IMapToApiEvent
{
    IEvent ToApiEvent();

    MessageDestination PublishTo()
    {
        return MessageDestination.MessageBus;
    }
}
