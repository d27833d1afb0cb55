/*
 * Request for a page of proxies in a space, with an optional id filter, partial-name filter, skip
 * and take.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Proxies;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Proxies.MessageContracts;

[MessageContract]
public class GetProxiesRequest : IRequest<GetProxiesRequest, GetProxiesResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    /// <summary>
    /// Starts as an empty array rather than null, so a request with no ids set still passes a list
    /// to FilterByIds.
    /// </summary>
    [Optional] public ProxyId[] Ids { get; set; } = Array.Empty<ProxyId>();

    public GetProxiesRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    protected GetProxiesRequest(){}

    [Required]
    public SpaceId SpaceId { get; set; }

    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }

    [Optional]
    public string? PartialName { get; set; }
}
