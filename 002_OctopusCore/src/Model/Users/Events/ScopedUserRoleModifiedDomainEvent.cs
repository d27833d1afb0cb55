/*
 * Domain event for a modified scoped user role that keeps the whole entity; ToApiEvent publishes a
 * ScopedUserRoleModifiedEvent with the role's Id converted by ToScopedUserRoleId, whereas the
 * created event passes Id directly.
 */
using Octopus.Core.Features.ScopedUserRoles.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Permissions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Users.Events;

public class ScopedUserRoleModifiedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public ScopedUserRoleModifiedDomainEvent(ScopedUserRole scopedUserRole)
    {
        ScopedUserRole = scopedUserRole;
    }

    public ScopedUserRole ScopedUserRole { get; }

    public IEvent ToApiEvent()
    {
        return new ScopedUserRoleModifiedEvent(ScopedUserRole.Id.ToScopedUserRoleId());
    }
}
