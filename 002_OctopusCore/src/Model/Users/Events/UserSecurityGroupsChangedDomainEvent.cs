/*
 * Domain event raised when a user's security groups change; it keeps the User, and ToApiEvent
 * publishes a UserSecurityGroupsChangedEvent with its Id.
 */
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Users.Events;

public class UserSecurityGroupsChangedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public UserSecurityGroupsChangedDomainEvent(User user)
    {
        User = user;
    }

    public User User { get; }

    public IEvent ToApiEvent()
    {
        return new UserSecurityGroupsChangedEvent(User.Id);
    }
}
