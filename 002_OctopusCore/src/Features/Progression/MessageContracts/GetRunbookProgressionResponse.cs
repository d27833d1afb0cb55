/*
 * Carries the runbook progression resource that answers a runbook progression request; the
 * constructor sets the single required property.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Progression.MessageContracts
{
    [MessageContract]
    public class GetRunbookProgressionResponse
    {
        public GetRunbookProgressionResponse(RunbooksProgressionResource progression)
        {
            Progression = progression;
        }

        [Required]
        public RunbooksProgressionResource Progression { get; set; }
    }
}
