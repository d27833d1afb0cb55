#nullable enable
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Machines.MessageContracts;

/// <summary>
/// The request is space scoped, so the machine is looked up only inside SpaceId.
/// </summary>
[MessageContract]
public class GetDeploymentTargetByIdRequest : IRequest<GetDeploymentTargetByIdRequest, GetDeploymentTargetByIdResponse>, ISpaceScoped
{
    // ReSharper disable once UnusedMember.Local - Reason: Used be NewtonSoft when deserializing an object for
    // response building when passed as a parameter in a task queue
    protected GetDeploymentTargetByIdRequest() { }

    /// <summary>
    /// The argument order is space first and then machine, which is the opposite of the property
    /// order below.
    /// </summary>
    public GetDeploymentTargetByIdRequest(
        SpaceId spaceId,
        MachineId id
    )
    {
        Id = id;
        SpaceId = spaceId;
    }
    [Required] public SpaceId SpaceId { get; set; }
    [Required] public MachineId Id { get; set; }
}

[MessageContract]
public class GetDeploymentTargetByIdResponse
{
    // ReSharper disable once UnusedMember.Local - Reason: Used be NewtonSoft when deserializing an object for
    // response building when passed as a parameter in a task queue
    protected GetDeploymentTargetByIdResponse() { }

    /// <summary>
    /// A response always carries one machine, and the parameterless constructor exists only for
    /// deserialisation.
    /// </summary>
    public GetDeploymentTargetByIdResponse(
        MachineResource machine)
    {
        Machine = machine;
    }
    [Required] public MachineResource Machine { get; set; }
}
