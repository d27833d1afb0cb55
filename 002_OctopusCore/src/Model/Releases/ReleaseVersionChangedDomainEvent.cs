/*
 * Domain event that carries the id of a release whose version changed. ToApiEvent turns it into a
 * ReleaseVersionChangedEvent with the same release id. ReleaseId is required and read-only after
 * construction.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Model.Releases
{
    public class ReleaseVersionChangedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public ReleaseVersionChangedDomainEvent(ReleaseId releaseId)
        {
            ReleaseId = releaseId;
        }

        [Required]
        public ReleaseId ReleaseId { get; }

        public IEvent ToApiEvent()
        {
            return new ReleaseVersionChangedEvent(ReleaseId);
        }
    }
}
