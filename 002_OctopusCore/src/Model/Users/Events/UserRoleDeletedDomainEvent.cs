/*
 * Domain event for a deleted user role that carries only its UserRoleId; ToApiEvent passes that id
 * unchanged into a UserRoleDeletedEvent.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources.UserRoles.Events;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Users.Events;

public class UserRoleDeletedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public UserRoleDeletedDomainEvent(UserRoleId userRoleId)
    {
        UserRoleId = userRoleId;
    }

    public UserRoleId UserRoleId { get; }

    public IEvent ToApiEvent()
    {
        return new UserRoleDeletedEvent(UserRoleId);
    }
}
