/*
 * Domain event for a modified user, taking the concrete User type rather than IUser; ToApiEvent
 * publishes a UserModifiedEvent with the user's Id.
 */
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Users.Events;

public class UserModifiedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public UserModifiedDomainEvent(User user)
    {
        User = user;
    }

    public User User { get; }

    public IEvent ToApiEvent()
    {
        return new UserModifiedEvent(User.Id);
    }
}
