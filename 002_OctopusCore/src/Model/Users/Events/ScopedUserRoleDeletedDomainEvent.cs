/*
 * Domain event for a deleted scoped user role that holds only the space id and the role id, not
 * the entity itself; ToApiEvent builds the outgoing event through the static
 * ScopedUserRoleDeletedEvent.Create factory with both ids.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Permissions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources.ScopedUserRoles.Events;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Users.Events;

public class ScopedUserRoleDeletedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public ScopedUserRoleDeletedDomainEvent(SpaceId spaceId, ScopedUserRoleId scopedUserRoleId)
    {
        SpaceId = spaceId;
        ScopedUserRoleId = scopedUserRoleId;
    }

    public SpaceId SpaceId { get; }
    public ScopedUserRoleId ScopedUserRoleId { get; }

    public IEvent ToApiEvent()
    {
        return ScopedUserRoleDeletedEvent.Create(SpaceId, ScopedUserRoleId);
    }
}
