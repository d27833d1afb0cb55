/*
 * Defines the request for one node by its typed id and the response that carries that node as a
 * single required resource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CalvaDorNodes.MessageContracts;

[MessageContract]
public class GetCalvaDorNodeByIdRequest : IRequest<GetCalvaDorNodeByIdRequest, GetCalvaDorNodeByIdResponse>, ISystemScoped
{
    protected GetCalvaDorNodeByIdRequest()
    {
    }

    public GetCalvaDorNodeByIdRequest(CalvaDorNodeId id)
    {
        Id = id;
    }

    /// <summary>
    /// The handler reads Id.Value as the store key, so Id must be set before the request is
    /// handled.
    /// </summary>
    [Required]
    public CalvaDorNodeId Id { get; set; } = null!;
}

[MessageContract]
public class GetCalvaDorNodeByIdResponse
{
    protected GetCalvaDorNodeByIdResponse() { }

    public GetCalvaDorNodeByIdResponse(CalvaDorNodeResource calvaDorNodeResource)
    {
        CalvaDorNodeResource = calvaDorNodeResource;
    }

    [Required]
    public CalvaDorNodeResource CalvaDorNodeResource { get; set; } = null!;
}
