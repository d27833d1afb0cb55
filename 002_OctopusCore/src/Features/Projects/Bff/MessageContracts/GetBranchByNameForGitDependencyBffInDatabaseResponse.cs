/*
 * Reply wrapping the single GitBranchResource returned for the branch-by-name request that carries
 * no GitRef.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetBranchByNameForGitDependencyBffInDatabaseResponse
{
    protected GetBranchByNameForGitDependencyBffInDatabaseResponse()
    {
    }
    
    public GetBranchByNameForGitDependencyBffInDatabaseResponse(GitBranchResource resource)
    {
        Resource = resource;
    }
    
    [Required]
    public GitBranchResource Resource { get; set; }
}
