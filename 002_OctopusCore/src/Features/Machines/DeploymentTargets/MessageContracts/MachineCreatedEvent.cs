/*
 * Event carrying only a machine id. The Obsolete mark has its error flag set, so any code that
 * still references it fails to compile.
 */
using System;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[Obsolete("Please use MachineCreatedEventV2 instead.", true)]
[MessageContract]
public class MachineCreatedEvent : IEvent
{
    public MachineCreatedEvent(MachineId machineId)
    {
        MachineId = machineId;
    }

    /// <summary>
    /// Get-only, so the id can be given only through the constructor.
    /// </summary>
    [Required]
    public MachineId MachineId { get; }
}
