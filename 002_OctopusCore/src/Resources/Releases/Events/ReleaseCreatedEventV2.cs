/*
 * Same fields as ReleaseCreatedEvent, except the creator is a typed UserId rather than free text.
 * The Required marks are attributes only; the constructor itself rejects nothing, so null
 * arguments are stored as they are.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Resources.Releases.Events
{ 
    [MessageContract]
    public class ReleaseCreatedEventV2 : IEvent
    {
        public ReleaseCreatedEventV2(SpaceId spaceId,
            ProjectId projectId,
            ReleaseId releaseId,
            string version,
            UserId createdBy)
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
        public UserId CreatedBy { get; }
    }
}
