/*
 * Message contract that asks for every machine role in one space; the public constructor sets the
 * required SpaceId, and the protected one allows creation without arguments.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.MachineRoles.MessageContracts;

[MessageContract]
public class GetAllMachineRolesRequest : IRequest<GetAllMachineRolesRequest, GetAllMachineRolesResponse>, ISpaceScoped
{
    protected GetAllMachineRolesRequest()
    {
    }

    public GetAllMachineRolesRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
}
