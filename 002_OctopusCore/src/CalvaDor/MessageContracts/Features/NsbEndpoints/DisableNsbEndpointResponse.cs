/*
 * Defines the reply to the disable command, holding one NsbEndpointStatusResource. The empty
 * protected constructor leaves it null until it is set.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.NsbEndpoints;

/// <summary>
/// The endpoint's status after the stop.
/// </summary>
[MessageContract]
public class DisableNsbEndpointResponse
{
    protected DisableNsbEndpointResponse()
    {
    }

    public DisableNsbEndpointResponse(NsbEndpointStatusResource endpointStatus)
    {
        EndpointStatus = endpointStatus;
    }

    [Required]
    public NsbEndpointStatusResource EndpointStatus { get; set; } = default!;
}
