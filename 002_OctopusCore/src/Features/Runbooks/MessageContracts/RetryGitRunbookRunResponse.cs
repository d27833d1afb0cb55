/*
 * Returns the RunbookRunResource for the run created by a retry. The protected constructor exists
 * for binding.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class RetryGitRunbookRunResponse
    {
        public RetryGitRunbookRunResponse(RunbookRunResource resource)
        {
            Resource = resource;
        }

        protected RetryGitRunbookRunResponse() { } //For auto binding

        [Required]
        public RunbookRunResource Resource { get; set; }
    }
}
