/*
 * Reply holding the single ProjectGroupResource for a GetProjectGroupByIdRequest. The required
 * ProjectGroup is set by the public constructor or the property setter.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources.Projects;

namespace Octopus.Core.Features.ProjectGroups.MessageContracts;

[MessageContract]
public class GetProjectGroupByIdResponse
{
    protected GetProjectGroupByIdResponse()
    {
    }

    public GetProjectGroupByIdResponse(ProjectGroupResource projectGroup)
    {
        ProjectGroup = projectGroup;
    }

    [Required]
    public ProjectGroupResource ProjectGroup { get; set; }
}
