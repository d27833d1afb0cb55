/*
 * Message contract that carries machine role names as a required read-only collection, set by the
 * public constructor; the protected one allows creation without arguments.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.MachineRoles.MessageContracts;

[MessageContract]
public class GetAllMachineRolesResponse
{
    protected GetAllMachineRolesResponse()
    {
    }

    public GetAllMachineRolesResponse(IReadOnlyCollection<string> machineRoles)
    {
        MachineRoles = machineRoles;
    }

    [Required]
    public IReadOnlyCollection<string> MachineRoles { get; set; }
}
