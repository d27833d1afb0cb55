/*
 * Reply for GetProjectGroupsRequest holding the matching groups as a ResourceCollection of
 * ProjectGroupResource rather than a plain array. The public constructor stores the collection
 * unchanged.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources.Projects;

namespace Octopus.Core.Features.ProjectGroups.MessageContracts;

[MessageContract]
public class GetProjectGroupsResponse
{
    protected GetProjectGroupsResponse()
    {
    }

    public GetProjectGroupsResponse(ResourceCollection<ProjectGroupResource> projectGroups)
    {
        ProjectGroups = projectGroups;
    }

    [Required]
    public ResourceCollection<ProjectGroupResource> ProjectGroups { get; set; }
}
