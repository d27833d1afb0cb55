/*
 * Event naming a created machine by space and machine id, with a flag for skipping the initial
 * health check. All three properties are get-only, so they are fixed at construction.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class MachineCreatedEventV2 : IEvent
{
    /// <summary>
    /// skipInitialHealthCheck defaults to false, so callers that leave it out get the health check.
    /// </summary>
    public MachineCreatedEventV2(SpaceId spaceId, MachineId machineId, bool skipInitialHealthCheck = false)
    {
        SpaceId = spaceId;
        MachineId = machineId;
        SkipInitialHealthCheck = skipInitialHealthCheck;
    }

    [Required]
    public SpaceId SpaceId { get; }  

    [Required]
    public MachineId MachineId { get; }

    [Optional]
    public bool SkipInitialHealthCheck { get; }
}
