/*
 * Defines the reply to the enable command, shaped like the disable reply: one
 * NsbEndpointStatusResource, set by the constructor and left null by the empty one.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.NsbEndpoints;

/// <summary>
/// The endpoint's status after the start.
/// </summary>
[MessageContract]
public class EnableNsbEndpointResponse
{
    protected EnableNsbEndpointResponse()
    {
    }

    public EnableNsbEndpointResponse(NsbEndpointStatusResource endpointStatus)
    {
        EndpointStatus = endpointStatus;
    }

    [Required]
    public NsbEndpointStatusResource EndpointStatus { get; set; } = default!;
}
