/*
 * An event that carries only the id of a runbook whose name changed. RunbookId has no setter, so
 * only the public constructor assigns it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class RunbookNameChangedEvent : IEvent
    {
        protected RunbookNameChangedEvent() { }

        public RunbookNameChangedEvent(RunbookId runbookId)
        {
            RunbookId = runbookId;
        }

        [Required]
        public RunbookId RunbookId { get; }
    }
}
