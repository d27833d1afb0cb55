/*
 * Request for every proxy in a space. The space id is its only required field, and it has no
 * paging or filters.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Proxies.MessageContracts;

[MessageContract]
public class GetAllProxiesRequest : IRequest<GetAllProxiesRequest, GetAllProxiesResponse>, ISpaceScoped
{
    public GetAllProxiesRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    protected GetAllProxiesRequest(){}

    [Required]
    public SpaceId SpaceId { get; set; }
}
