using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Machines;

/// <summary>
/// Looks up deployment targets by name (matched without regard to case).
/// </summary>
[MessageContract]
public class GetMachinesByNamesRequest : IRequest<GetMachinesByNamesRequest, GetMachinesByNamesResponse>
{
    protected GetMachinesByNamesRequest()
    {
    }

    public GetMachinesByNamesRequest(string[] names)
    {
        Names = names;
    }

    [Required]
    public string[] Names { get; set; } = [];
}
