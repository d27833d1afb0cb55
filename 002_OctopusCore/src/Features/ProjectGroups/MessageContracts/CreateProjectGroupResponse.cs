/*
 * Message contract returned for CreateProjectGroupCommand, carrying the project group as a
 * required resource; its protected parameterless constructor leaves Resource unset.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources.Projects;

namespace Octopus.Core.Features.ProjectGroups.MessageContracts
{
    [MessageContract]
    public class CreateProjectGroupResponse
    {
        protected CreateProjectGroupResponse()
        {
        }

        public CreateProjectGroupResponse(ProjectGroupResource resource)
        {
            Resource = resource;
        }

        [Required]
        public ProjectGroupResource Resource { get; set; }
    }
}
