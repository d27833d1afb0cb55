/*
 * Announces that a project in a space was modified, with both ids set once through the primary
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    [MessageContract]
    public class ProjectModifiedEvent(SpaceId spaceId, ProjectId projectId) : IEvent
    {
        [Required]
        public SpaceId SpaceId { get; } = spaceId;

        [Required]
        public ProjectId ProjectId { get; } = projectId;
    }
}
