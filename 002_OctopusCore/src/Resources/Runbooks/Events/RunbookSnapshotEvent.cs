/*
 * Runbook snapshot event carrying the space, the snapshot id, the kind of change as a
 * RunbookSnapshotEventType and the creator. Unlike the obsolete RunbookSnapshotCreatedEvent, it
 * records the creator as a string rather than a principal object.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources.Runbooks.Events
{
    [MessageContract]
    public class RunbookSnapshotEvent : IEvent
    {
        public RunbookSnapshotEvent(
            SpaceId spaceId,
            string snapshotId,
            RunbookSnapshotEventType eventType,
            string createdBy)
        {
            SpaceId = spaceId;
            SnapshotId = snapshotId;
            EventType = eventType;
            CreatedBy = createdBy;
        }

        [Required]
        public SpaceId SpaceId { get; }

        [Required]
        public string SnapshotId { get; }

        [Required]
        public RunbookSnapshotEventType EventType { get; }

        [Required]
        public string CreatedBy { get; }
    }
}
