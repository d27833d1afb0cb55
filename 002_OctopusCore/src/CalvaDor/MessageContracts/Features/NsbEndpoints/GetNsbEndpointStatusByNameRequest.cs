/*
 * Asks, system-wide rather than per space, for one named endpoint's status and expects a
 * GetNsbEndpointStatusByNameResponse; the name must be set before sending.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.NsbEndpoints;

/// <summary>
/// Asks whether the named message bus endpoint is running.
/// </summary>
[MessageContract]
public class GetNsbEndpointStatusByNameRequest : IRequest<GetNsbEndpointStatusByNameRequest, GetNsbEndpointStatusByNameResponse>, ISystemScoped
{
    protected GetNsbEndpointStatusByNameRequest()
    {
    }

    public GetNsbEndpointStatusByNameRequest(string endpointName)
    {
        EndpointName = endpointName;
    }

    /// <summary>
    /// The default! only quiets the nullable check, so the name is null until a constructor or
    /// setter gives one.
    /// </summary>
    [Required]
    public string EndpointName { get; set; } = default!;
}
