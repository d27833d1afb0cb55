/*
 * Response wrapping the branch collection for a settings-based branch request. The public
 * constructor takes the collection, and the parameterless one leaves it null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class GetBranchesBySettingsResponse
{
    protected GetBranchesBySettingsResponse()
    {
    }

    public GetBranchesBySettingsResponse(ResourceCollection<GitBranchResource> branches)
    {
        Branches = branches;
    }

    [Required]
    public ResourceCollection<GitBranchResource> Branches { get; set; } = null!;
}
