/*
 * Event announcing a created user role by its id, held as a plain string and set only through the
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserRoles.MessageContracts;

[MessageContract]
public class UserRoleCreatedEvent : IEvent
{
    public UserRoleCreatedEvent(string userRoleId)
    {
        UserRoleId = userRoleId;
    }

    [Required] public string UserRoleId { get; }
}
