/*
 * Defines the reply to the V2 branch command, with the same single GitBranchResource field as the
 * first version's reply.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The branch that was created.
/// </summary>
[MessageContract]
public class CreateBranchResponseV2
{
    protected CreateBranchResponseV2()
    {
    }

    public CreateBranchResponseV2(GitBranchResource resource)
    {
        Resource = resource;
    }

    [Required]
    public GitBranchResource Resource { get; set; } = default!;
}
