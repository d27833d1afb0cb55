/*
 * Wraps the ProjectTriggerResource returned once a CreateProjectTriggerCommand is handled; this is
 * the response type named in that command's ICommand declaration.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectTriggers.MessageContracts
{
    [MessageContract]
    public class CreateProjectTriggerResponse
    {
        protected CreateProjectTriggerResponse()
        {
        }

        public CreateProjectTriggerResponse(ProjectTriggerResource projectTriggerResource)
        {
            ProjectTriggerResource = projectTriggerResource;
        }

        [Required]
        public ProjectTriggerResource ProjectTriggerResource { get; set; }
    }
}
