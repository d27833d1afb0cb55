/*
 * Request and response contracts for asking the connection status of one machine in a space. The
 * protected parameterless constructors let the serializer build instances before it fills in the
 * properties.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Machines.MessageContracts;

[MessageContract]
public class GetMachineConnectionRequest : IRequest<GetMachineConnectionRequest, GetMachineConnectionResponse>, ISpaceScoped
{
    /// <summary>
    /// Deserialisation constructor
    /// </summary>
    public GetMachineConnectionRequest(MachineId id, SpaceId spaceId)
    {
        Id = id;
        SpaceId = spaceId;
    }

    protected GetMachineConnectionRequest() { }

    /// <summary>
    /// The null! initialisers only silence nullable warnings. Real values come from the constructor
    /// or the deserializer, and Required marks both ids as mandatory.
    /// </summary>
    [Required] public MachineId Id { get; set; } = null!;
    [Required] public SpaceId SpaceId { get; set; } = null!;
}

[MessageContract]
public class GetMachineConnectionResponse
{
    public GetMachineConnectionResponse(MachineConnectionStatus machineConnectionStatus)
    {
        MachineConnectionStatus = machineConnectionStatus;
    }

    protected GetMachineConnectionResponse() { }

    /// <summary>
    /// A response built through the protected constructor holds null until deserialisation sets
    /// this property.
    /// </summary>
    [Required] public MachineConnectionStatus MachineConnectionStatus { get; set; } = null!;
}
