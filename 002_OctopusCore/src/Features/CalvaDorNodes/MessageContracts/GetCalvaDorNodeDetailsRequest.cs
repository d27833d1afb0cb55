/*
 * Defines the request for one node's details, keyed by a plain string id rather than the typed
 * node id used elsewhere, and the response wrapping a single details resource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CalvaDorNodes.MessageContracts;

[MessageContract]
public class GetCalvaDorNodeDetailsRequest : IRequest<GetCalvaDorNodeDetailsRequest, GetCalvaDorNodeDetailsResponse>, ISystemScoped
{
    protected GetCalvaDorNodeDetailsRequest()
    {
    }

    public GetCalvaDorNodeDetailsRequest(string id)
    {
        Id = id;
    }

    /// <summary>
    /// Required, and initialised to null! so only the constructor or binding supplies a real value.
    /// </summary>
    [Required]
    public string Id { get; set; } = null!;
}

[MessageContract]
public class GetCalvaDorNodeDetailsResponse
{
    protected GetCalvaDorNodeDetailsResponse() { }

    public GetCalvaDorNodeDetailsResponse(CalvaDorNodeDetailsResource calvaDorNodeDetailsResource)
    {
        CalvaDorNodeDetailsResource = calvaDorNodeDetailsResource;
    }

    [Required]
    public CalvaDorNodeDetailsResource CalvaDorNodeDetailsResource { get; set; } = null!;
}
