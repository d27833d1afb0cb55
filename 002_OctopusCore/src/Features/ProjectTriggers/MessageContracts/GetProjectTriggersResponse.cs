/*
 * Response to GetProjectTriggersRequest, wrapping the listed trigger resources. It has only the
 * constructor that takes the collection, so ProjectTriggers is always supplied when it is built in
 * code.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectTriggers.MessageContracts;

[MessageContract]
public class GetProjectTriggersResponse
{
    public GetProjectTriggersResponse(ResourceCollection<ProjectTriggerResource> projectTriggers)
    {
        ProjectTriggers = projectTriggers;
    }

    [Required]
    public ResourceCollection<ProjectTriggerResource> ProjectTriggers { get; set; }
}
