/*
 * Event for the deletion of a scoped user role whose space is optional. Both constructors are
 * private, so Create is the way to build one from outside. The JsonConstructor mark lets the
 * serializer use the two-argument form.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Octopus.Core.Model.Permissions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources.ScopedUserRoles.Events;

[MessageContract]
public class ScopedUserRoleDeletedEvent : IEvent
{
    ScopedUserRoleDeletedEvent(ScopedUserRoleId scopedUserRoleId)
    {
        ScopedUserRoleId = scopedUserRoleId;
    }

    [JsonConstructor]
    ScopedUserRoleDeletedEvent(SpaceId spaceId, ScopedUserRoleId scopedUserRoleId)
    {
        SpaceId = spaceId;
        ScopedUserRoleId = scopedUserRoleId;
    }

    [Optional]
    public SpaceId SpaceId { get; }

    [Required]
    public ScopedUserRoleId ScopedUserRoleId { get; }

    /// <summary>
    /// With a space, the two-argument constructor is used. With a null space, the one-argument
    /// constructor leaves SpaceId null, which the Optional mark on SpaceId allows.
    /// </summary>
    public static ScopedUserRoleDeletedEvent Create(SpaceId spaceId, ScopedUserRoleId scopedUserRoleId)
    {
        if (spaceId is not null)
        {
            return new ScopedUserRoleDeletedEvent(spaceId, scopedUserRoleId);
        }

        return new ScopedUserRoleDeletedEvent(scopedUserRoleId);
    }
}
