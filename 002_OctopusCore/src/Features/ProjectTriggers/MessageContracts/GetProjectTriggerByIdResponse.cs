/*
 * Holds the ProjectTriggerResource that answers a GetProjectTriggerByIdRequest; its shape matches
 * the create response.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectTriggers.MessageContracts
{
    [MessageContract]
    public class GetProjectTriggerByIdResponse
    {
        protected GetProjectTriggerByIdResponse()
        {
        }

        public GetProjectTriggerByIdResponse(ProjectTriggerResource projectTriggerResource)
        {
            ProjectTriggerResource = projectTriggerResource;
        }

        [Required]
        public ProjectTriggerResource ProjectTriggerResource { get; set; }
    }
}
