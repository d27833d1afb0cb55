using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Machines;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Resources.Machines.Events;

/// <summary>
/// Obsolete with error, so no code can raise it. Details is the only optional field.
/// </summary>
[MessageContract]
[Obsolete("This event has been converted to a domain event. Do not use.", true)]
public class MachineDeploymentRelatedPropertyWasUpdatedEvent : IEvent
{
    /// <summary>
    /// Arguments are stored unchecked. The Required attributes mark the contract and do not stop
    /// null values here.
    /// </summary>
    public MachineDeploymentRelatedPropertyWasUpdatedEvent(
        Machine machine,
        MachineEventType machineEventType,
        string? details = null)
    {
        Machine = machine;
        MachineEventType = machineEventType;
        Details = details;
    }

    /// <summary>
    /// The machine that was updated.
    /// </summary>
    [Required]
    public Machine Machine { get; }

    /// <summary>
    /// The type of the machine, for example; Worker or DeploymentTarget.
    /// </summary>
    [Required]
    public MachineEventType MachineEventType { get; }

    /// <summary>
    /// Free text that can be used on the portal for audit that might be interesting to show.
    /// Examples: When a new target has been added to an environment we might want to mention the environment name in the details.
    /// </summary>
    [Optional]
    public string? Details { get; }
}
