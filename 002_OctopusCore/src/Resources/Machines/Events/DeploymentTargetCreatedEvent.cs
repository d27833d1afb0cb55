/*
 * Obsolete single-machine event recording that a user created a deployment target, with its
 * machine id and the acting user.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Resources.Machines.Events;

/// <summary>
/// The Obsolete attribute only warns, so code that uses this type still compiles; the plural event
/// takes an array of ids instead.
/// </summary>
[MessageContract]
[Obsolete("use DeploymentTargetsCreatedEvent instead, which supports multiple machines")]
public class DeploymentTargetCreatedEvent : IUserActionedEvent
{
    public DeploymentTargetCreatedEvent(string machineId, UserId performedBy)
    {
        MachineId = machineId;
        PerformedBy = performedBy;
    }

    [Required]
    public string MachineId { get; }

    [Required]
    public UserId PerformedBy { get; }
}
