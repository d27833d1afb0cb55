/*
 * Reply wrapping the single GitBranchResource returned for the branch-by-name request that carries
 * a GitRef; it has the same shape as its counterpart without one.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetBranchByNameForGitDependencyBffInGitResponse
{
    protected GetBranchByNameForGitDependencyBffInGitResponse()
    {
    }
    
    public GetBranchByNameForGitDependencyBffInGitResponse(GitBranchResource resource)
    {
        Resource = resource;
    }
    
    [Required]
    public GitBranchResource Resource { get; set; }
}
