/*
 * The reply to GetAllTagSetsRequest: a plain array of tag set resources, with no paging wrapper.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.TagSets.MessageContracts;

[MessageContract]
public class GetAllTagSetsResponse
{
    protected GetAllTagSetsResponse()
    {
    }

    public GetAllTagSetsResponse(TagSetResource[] resources)
    {
        Resources = resources;
    }

    [Required] public TagSetResource[] Resources { get; set; }
}
