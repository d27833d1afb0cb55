using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// One page of branches, with the total count before paging.
/// </summary>
[MessageContract]
public class GetBranchesByProjectResponse
{
    protected GetBranchesByProjectResponse()
    {
    }

    public GetBranchesByProjectResponse(ResourceCollection<GitBranchResource> resource)
    {
        Resource = resource;
    }

    [Required]
    public ResourceCollection<GitBranchResource> Resource { get; set; } = null!;
}
