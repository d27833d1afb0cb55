/*
 * Domain event for a deleted user that holds only the UserId, since no user object is passed in;
 * ToApiEvent wraps that id in a UserDeletedEvent.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Resources.Users.Events;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Users.Events;

public class UserDeletedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public UserDeletedDomainEvent(UserId userId)
    {
        UserId = userId;
    }

    public UserId UserId { get; }

    public IEvent ToApiEvent()
    {
        return new UserDeletedEvent(UserId);
    }
}
