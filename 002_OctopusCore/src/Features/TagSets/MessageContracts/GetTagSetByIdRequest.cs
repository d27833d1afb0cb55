/*
 * A request for one tag set, named by both its space and its id. Both are required, and the reply
 * is a GetTagSetByIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.TagSets.MessageContracts;

[MessageContract]
public class GetTagSetByIdRequest : IRequest<GetTagSetByIdRequest, GetTagSetByIdResponse>, ISpaceScoped
{
    /// <summary>
    /// Protected, so outside callers must give both ids through the public constructor.
    /// </summary>
    protected GetTagSetByIdRequest()
    {
    }

    public GetTagSetByIdRequest(SpaceId spaceId, TagSetId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required] public SpaceId SpaceId { get; set; }

    [Required] public TagSetId Id { get; set; }
}
