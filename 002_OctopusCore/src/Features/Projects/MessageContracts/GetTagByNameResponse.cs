/*
 * Response wrapping the single tag resource for a tag-by-name request; it is null only after the
 * parameterless constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class GetTagByNameResponse
{
    protected GetTagByNameResponse()
    {
    }

    public GetTagByNameResponse(GitTagResource resource)
    {
        Resource = resource;
    }

    [Required]
    public GitTagResource Resource { get; set; } = null!;
}
