/*
 * Reply carrying every project group as an array of ProjectGroupResource. The public constructor
 * stores the given array, while the protected one leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources.Projects;

namespace Octopus.Core.Features.ProjectGroups.MessageContracts;

[MessageContract]
public class GetAllProjectGroupsResponse
{
    protected GetAllProjectGroupsResponse()
    {
    }
    
    public GetAllProjectGroupsResponse(ProjectGroupResource[] projectGroups)
    {
        ProjectGroups = projectGroups;
    }
    [Required]
    public ProjectGroupResource[] ProjectGroups { get; set; }
}
