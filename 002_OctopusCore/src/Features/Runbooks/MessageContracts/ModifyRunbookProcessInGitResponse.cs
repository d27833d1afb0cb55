/*
 * Returns the RunbookProcessResource that results from a Git process modification.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class ModifyRunbookProcessInGitResponse
    {
        public ModifyRunbookProcessInGitResponse(RunbookProcessResource resource)
        {
            Resource = resource;
        }

        [Required]
        public RunbookProcessResource Resource { get; set; }
    }
}
