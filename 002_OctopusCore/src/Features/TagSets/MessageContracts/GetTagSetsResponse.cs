/*
 * The reply to GetTagSetsRequest. It wraps the results in a ResourceCollection, unlike the plain
 * array in GetAllTagSetsResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.TagSets.MessageContracts;

[MessageContract]
public class GetTagSetsResponse
{
    protected GetTagSetsResponse()
    {
    }

    public GetTagSetsResponse(ResourceCollection<TagSetResource> resources)
    {
        Resources = resources;
    }

    [Required] public ResourceCollection<TagSetResource> Resources { get; set; }
}
