using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Machines;

/// <summary>
/// The targets that matched the requested names, and the requested names that matched none.
/// </summary>
[MessageContract]
public class GetMachinesByNamesResponse
{
    protected GetMachinesByNamesResponse()
    {
    }

    public GetMachinesByNamesResponse(MachineResource[] machines, NotFoundName[] notFoundNames)
    {
        Machines = machines;
        NotFoundNames = notFoundNames;
    }

    [Required]
    public MachineResource[] Machines { get; set; } = [];

    [Required]
    public NotFoundName[] NotFoundNames { get; set; } = [];
}
