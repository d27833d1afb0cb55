/*
 * Reply for the branch list request without a GitRef, carrying the branches as a
 * ResourceCollection of GitBranchResource rather than a plain array.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetBranchesForGitDependencyBffInDatabaseResponse
{
    protected GetBranchesForGitDependencyBffInDatabaseResponse()
    {
    }
    
    public GetBranchesForGitDependencyBffInDatabaseResponse(ResourceCollection<GitBranchResource> resource)
    {
        Resource = resource;
    }
    
    [Required]
    public ResourceCollection<GitBranchResource> Resource { get; set; }
}
