/*
 * Event raised for a new release, carrying the space, project and release ids, the version string
 * and the creator as a plain string. All are read-only after construction. ReleaseCreatedEventV2
 * carries the same data but types the creator as a UserId.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources.Releases.Events
{
    [MessageContract]
    public class ReleaseCreatedEvent : IEvent
    {
        public ReleaseCreatedEvent(SpaceId spaceId,
            ProjectId projectId,
            ReleaseId releaseId,
            string version,
            string createdBy)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            ReleaseId = releaseId;
            Version = version;
            CreatedBy = createdBy;
        }

        [Required]
        public SpaceId SpaceId { get; }

        [Required]
        public ProjectId ProjectId { get; }

        [Required]
        public ReleaseId ReleaseId { get; }

        [Required]
        public string Version { get; }

        [Required]
        public string CreatedBy { get; }
    }
}
