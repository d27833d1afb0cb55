/*
 * Domain event raised when a runbook snapshot's name changes. It carries only the snapshot id, and
 * ToApiEvent turns it into the message-contract event for outside consumers.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

namespace Octopus.Core.Model.RunbookSnapshots;

public class RunbookSnapshotNameChangedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public RunbookSnapshotNameChangedDomainEvent(RunbookSnapshotId runbookSnapshotId)
    {
        RunbookSnapshotId = runbookSnapshotId;
    }

    [Required]
    public RunbookSnapshotId RunbookSnapshotId { get; }

    /// <summary>
    /// Builds a new API event from the same snapshot id on each call.
    /// </summary>
    public IEvent ToApiEvent()
    {
        return new RunbookSnapshotNameChangedEvent(RunbookSnapshotId);
    }
}
