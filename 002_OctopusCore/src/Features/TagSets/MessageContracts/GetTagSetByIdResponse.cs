/*
 * The reply to GetTagSetByIdRequest, holding exactly one required tag set resource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.TagSets.MessageContracts;

[MessageContract]
public class GetTagSetByIdResponse
{
    protected GetTagSetByIdResponse()
    {
    }

    public GetTagSetByIdResponse(TagSetResource resource)
    {
        Resource = resource;
    }

    [Required] public TagSetResource Resource { get; set; }
}
