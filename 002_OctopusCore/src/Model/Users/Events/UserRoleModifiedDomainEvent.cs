/*
 * Domain event for a modified user role that keeps the whole UserRole; ToApiEvent sends a
 * UserRoleModifiedEvent with the role's Id.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Resources.UserRoles.Events;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Users.Events;

public class UserRoleModifiedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public UserRoleModifiedDomainEvent(UserRole userRole)
    {
        UserRole = userRole;
    }

    public UserRole UserRole { get; }

    public IEvent ToApiEvent()
    {
        return new UserRoleModifiedEvent(UserRole.Id);
    }
}
