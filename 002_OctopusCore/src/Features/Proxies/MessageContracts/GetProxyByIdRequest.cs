/*
 * Request for one proxy, identified by its id and the space it belongs to. Both are required and
 * set through the public constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Proxies;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Proxies.MessageContracts;

[MessageContract]
public class GetProxyByIdRequest : IRequest<GetProxyByIdRequest, GetProxyByIdResponse>, ISpaceScoped
{
    public GetProxyByIdRequest(SpaceId spaceId, ProxyId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    protected GetProxyByIdRequest() {}

    [Required]
    public ProxyId Id { get; set; }

    [Required]
    public SpaceId SpaceId { get; set; }
}
