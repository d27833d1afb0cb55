/*
 * Reply to ModifyProjectGroupCommand carrying the project group as a ProjectGroupResource. The
 * required ProjectGroup is set by the public constructor.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources.Projects;

namespace Octopus.Core.Features.ProjectGroups.MessageContracts;

[MessageContract]
public class ModifyProjectGroupResponse
{
    protected ModifyProjectGroupResponse()
    {
    }

    public ModifyProjectGroupResponse(ProjectGroupResource projectGroup)
    {
        ProjectGroup = projectGroup;
    }

    [Required]
    public ProjectGroupResource ProjectGroup { get; set; }
}
