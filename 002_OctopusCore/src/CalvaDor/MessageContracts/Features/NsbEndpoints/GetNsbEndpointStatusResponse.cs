/*
 * Defines the reply that lists endpoint statuses as a List of NsbEndpointStatusResource. The
 * constructor keeps the caller's list instance rather than a copy, and the empty constructor
 * leaves it null.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.NsbEndpoints;

/// <summary>
/// The status of every message bus endpoint.
/// </summary>
[MessageContract]
public class GetNsbEndpointStatusResponse
{
    protected GetNsbEndpointStatusResponse()
    {
    }

    public GetNsbEndpointStatusResponse(List<NsbEndpointStatusResource> endpointStatuses)
    {
        EndpointStatuses = endpointStatuses;
    }

    [Required]
    public List<NsbEndpointStatusResource> EndpointStatuses { get; set; } = default!;
}
