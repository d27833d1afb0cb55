/*
 * Wraps the branch found by GetBranchByNameRequest as a single required resource.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Wraps the branch that was found.
/// </summary>
[MessageContract]
public class GetBranchByNameResponse
{
    protected GetBranchByNameResponse()
    {
    }

    public GetBranchByNameResponse(GitBranchResource resource)
    {
        Resource = resource;
    }

    /// <summary>
    /// Null until the constructor or a setter fills it.
    /// </summary>
    [Required]
    public GitBranchResource Resource { get; set; } = null!;
}
