/*
 * A request for every tag set in one space, answered by GetAllTagSetsResponse, with an optional
 * scope filter.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.TagSets.MessageContracts;

[MessageContract]
public class GetAllTagSetsRequest : IRequest<GetAllTagSetsRequest, GetAllTagSetsResponse>, ISpaceScoped
{
    /// <summary>
    /// The parameterless constructor is protected, so code outside the type must pass a SpaceId.
    /// </summary>
    protected GetAllTagSetsRequest()
    {
    }

    public GetAllTagSetsRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required] public SpaceId SpaceId { get; set; }

    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    [Optional] public TagSetScope[] Scopes { get; set; } = [];
}
