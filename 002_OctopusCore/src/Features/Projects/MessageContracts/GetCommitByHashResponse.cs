/*
 * Response wrapping the single commit resource for a hash request; it stays null only when built
 * with the parameterless constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class GetCommitByHashResponse
{
    protected GetCommitByHashResponse()
    {
    }

    public GetCommitByHashResponse(GitCommitResource resource)
    {
        Resource = resource;
    }

    [Required]
    public GitCommitResource Resource { get; set; } = null!;
}
