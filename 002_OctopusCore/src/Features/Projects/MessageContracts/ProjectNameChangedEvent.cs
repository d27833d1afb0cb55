/*
 * Announces a project name change by project id only, so the new name is not part of the event.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    [MessageContract]
    public class ProjectNameChangedEvent : IEvent
    {
        /// <summary>
        /// Constructor for deserialization. ProjectId stays null.
        /// </summary>
        protected ProjectNameChangedEvent()
        {
        }

        public ProjectNameChangedEvent(ProjectId projectId) => ProjectId = projectId;

        [Required]
        public ProjectId ProjectId { get; }
    }
}
