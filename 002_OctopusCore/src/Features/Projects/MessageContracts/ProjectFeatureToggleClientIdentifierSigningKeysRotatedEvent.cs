/*
 * Announces that a project's feature toggle client identifier signing keys were rotated, naming
 * the space and the project.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    [MessageContract]
    public class ProjectFeatureToggleClientIdentifierSigningKeysRotatedEvent : IEvent
    {
        /// <summary>
        /// Leaves both ids null. The properties are get-only, so code outside the class cannot set
        /// them afterwards.
        /// </summary>
        protected ProjectFeatureToggleClientIdentifierSigningKeysRotatedEvent()
        {
        }

        public ProjectFeatureToggleClientIdentifierSigningKeysRotatedEvent(SpaceId spaceId, ProjectId projectId)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
        }

        [Required]
        public SpaceId SpaceId { get; }
        [Required]
        public ProjectId ProjectId { get; }
    }
}
