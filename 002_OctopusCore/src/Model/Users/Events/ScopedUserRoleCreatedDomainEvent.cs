/*
 * Wraps a newly created scoped user role as a domain event; ToApiEvent reduces it to a
 * ScopedUserRoleCreatedEvent holding just the role's Id, which is passed without conversion.
 */
using Octopus.Core.Features.ScopedUserRoles.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Users.Events;

public class ScopedUserRoleCreatedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public ScopedUserRoleCreatedDomainEvent(ScopedUserRole scopedUserRole)
    {
        ScopedUserRole = scopedUserRole;
    }

    public ScopedUserRole ScopedUserRole { get; }

    public IEvent ToApiEvent()
    {
        return new ScopedUserRoleCreatedEvent(ScopedUserRole.Id);
    }
}
