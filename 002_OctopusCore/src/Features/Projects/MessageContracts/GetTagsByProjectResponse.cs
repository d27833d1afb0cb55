/*
 * Response wrapping the tag collection for a tags-by-project request; the property is named
 * Resource although it holds a collection.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class GetTagsByProjectResponse
{
    protected GetTagsByProjectResponse()
    {
    }

    public GetTagsByProjectResponse(ResourceCollection<GitTagResource> resource)
    {
        Resource = resource;
    }

    [Required]
    public ResourceCollection<GitTagResource> Resource { get; set; } = null!;
}
