/*
 * Reply for the branch list request with a GitRef, holding the branches in a ResourceCollection of
 * GitBranchResource, the same shape as the reply without a GitRef.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetBranchesForGitDependencyBffInGitResponse
{
    protected GetBranchesForGitDependencyBffInGitResponse()
    {
    }
    
    public GetBranchesForGitDependencyBffInGitResponse(ResourceCollection<GitBranchResource> resource)
    {
        Resource = resource;
    }
    
    [Required]
    public ResourceCollection<GitBranchResource> Resource { get; set; }
}
