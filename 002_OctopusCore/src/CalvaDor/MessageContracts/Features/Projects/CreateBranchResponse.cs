/*
 * Defines the reply to the first branch command, holding one GitBranchResource, which the empty
 * protected constructor leaves unset.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The branch that was created.
/// </summary>
[MessageContract]
public class CreateBranchResponse
{
    protected CreateBranchResponse()
    {
    }

    public CreateBranchResponse(GitBranchResource resource)
    {
        Resource = resource;
    }

    [Required]
    public GitBranchResource Resource { get; set; } = default!;
}
