using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.NsbEndpoints;

/// <summary>
/// The status of the endpoint that was asked for.
/// </summary>
[MessageContract]
public class GetNsbEndpointStatusByNameResponse
{
    protected GetNsbEndpointStatusByNameResponse()
    {
    }

    public GetNsbEndpointStatusByNameResponse(NsbEndpointStatusResource endpointStatus)
    {
        EndpointStatus = endpointStatus;
    }

    [Required]
    public NsbEndpointStatusResource EndpointStatus { get; set; } = default!;
}
