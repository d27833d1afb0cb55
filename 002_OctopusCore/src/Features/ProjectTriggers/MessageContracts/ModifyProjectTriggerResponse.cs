/*
 * Response to ModifyProjectTriggerCommand, carrying a single trigger resource. The protected
 * parameterless constructor leaves the resource unset, while the public one fills it.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectTriggers.MessageContracts;

[MessageContract]
public class ModifyProjectTriggerResponse
{
    protected ModifyProjectTriggerResponse()
    {
    }

    public ModifyProjectTriggerResponse(ProjectTriggerResource projectTriggerResource)
    {
        ProjectTriggerResource = projectTriggerResource;
    }

    [Required]
    public ProjectTriggerResource ProjectTriggerResource { get; set; }
}
