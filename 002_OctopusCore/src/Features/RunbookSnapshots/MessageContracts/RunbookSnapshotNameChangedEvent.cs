/*
 * Event announcing that a runbook snapshot's name changed, identified only by its snapshot id. The
 * property has no setter, so only the public constructor assigns it, and the protected one leaves
 * it at its default.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class RunbookSnapshotNameChangedEvent : IEvent
    {   
        protected RunbookSnapshotNameChangedEvent()
        {
        }
        
        public RunbookSnapshotNameChangedEvent(RunbookSnapshotId runbookSnapshotId)
        {
            RunbookSnapshotId = runbookSnapshotId;
        }

        [Required]
        public RunbookSnapshotId RunbookSnapshotId { get; }
    }
}
