/*
 * Domain event for a created user, held through the IUser interface; ToApiEvent publishes a
 * UserCreatedEvent carrying the user's typed id.
 */
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Users.Events;

public class UserCreatedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public UserCreatedDomainEvent(IUser user)
    {
        User = user;
    }

    public IUser User { get; }

    public IEvent ToApiEvent()
    {
        // The explicit cast throws InvalidCastException when the user object does not implement
        // IId<UserId>.
        return new UserCreatedEvent(((Octopus.Data.Model.IId<CalvaDor.MessageContracts.Features.Users.UserId>)User).Id);
    }
}
