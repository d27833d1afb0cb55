/*
 * Holds the required ProjectTriggerResource that answers a
 * GetProjectTriggerByProjectIdAndTriggerIdRequest, set through the public constructor or the
 * property setter.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectTriggers.MessageContracts
{
    [MessageContract]
    public class GetProjectTriggerByProjectIdAndTriggerIdResponse
    {
        protected GetProjectTriggerByProjectIdAndTriggerIdResponse()
        {
        }

        public GetProjectTriggerByProjectIdAndTriggerIdResponse(ProjectTriggerResource projectTriggerResource)
        {
            ProjectTriggerResource = projectTriggerResource;
        }

        [Required]
        public ProjectTriggerResource ProjectTriggerResource { get; set; }
    }
}
