/*
 * Event naming a modified release and the space it belongs to, both read-only after construction.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources.Releases.Events
{
    [MessageContract]
    public class ReleaseModifiedEvent : IEvent
    {
        public ReleaseModifiedEvent(ReleaseId ReleaseId, SpaceId SpaceId)
        {
            // The parameters share the property names, so the this. qualifier is what targets the
            // properties; without it each parameter would be assigned to itself.
            this.ReleaseId = ReleaseId;
            this.SpaceId = SpaceId;
        }

        [Required]
        public ReleaseId ReleaseId { get; }

        [Required]
        public SpaceId SpaceId { get; }
    }
}
