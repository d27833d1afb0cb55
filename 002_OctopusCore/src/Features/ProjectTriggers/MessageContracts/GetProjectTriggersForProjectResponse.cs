/*
 * Response message that wraps a collection of project trigger resources, marked required. The
 * protected parameterless constructor leaves ProjectTriggers unset, so only the public constructor
 * fills it.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectTriggers.MessageContracts;

[MessageContract]
public class GetProjectTriggersForProjectResponse
{
    protected GetProjectTriggersForProjectResponse() { }

    public GetProjectTriggersForProjectResponse(ResourceCollection<ProjectTriggerResource> projectTriggers)
    {
        ProjectTriggers = projectTriggers;
    }

    [Required]
    public ResourceCollection<ProjectTriggerResource> ProjectTriggers { get; set; }
}
