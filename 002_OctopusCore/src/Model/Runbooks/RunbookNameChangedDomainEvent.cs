/*
 * Domain event for a runbook name change. It holds only the runbook id, and ToApiEvent maps it to
 * a RunbookNameChangedEvent built from that same id.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace Octopus.Core.Model.Runbooks;

public class RunbookNameChangedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public RunbookNameChangedDomainEvent(RunbookId runbookId)
    {
        RunbookId = runbookId;
    }

    [Required]
    public RunbookId RunbookId { get; }

    public IEvent ToApiEvent()
    {
        return new RunbookNameChangedEvent(RunbookId);
    }
}
