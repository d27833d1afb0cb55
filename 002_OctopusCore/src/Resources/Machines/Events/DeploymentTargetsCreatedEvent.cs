/*
 * Records that a user created one or more deployment targets, with their machine ids and the
 * acting user.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Resources.Machines.Events;

[MessageContract]
public class DeploymentTargetsCreatedEvent : IUserActionedEvent
{
    public DeploymentTargetsCreatedEvent(string[] machineIds, UserId performedBy)
    {
        // The array reference is stored, not copied, so later changes the caller makes to it show
        // through.
        MachineIds = machineIds;
        PerformedBy = performedBy;
    }

    [Required]
    public string[] MachineIds { get; }

    [Required]
    public UserId PerformedBy { get; }
}
