/*
 * Wraps the RunbookResource returned for a runbook created or cloned in Git; the protected
 * constructor lets an instance exist before Resource is set.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    public class CreateOrCloneRunbookInGitResponse
    {
        protected CreateOrCloneRunbookInGitResponse()
        {
        }

        public CreateOrCloneRunbookInGitResponse(RunbookResource resource)
        {
            Resource = resource;
        }

        [Required] public RunbookResource Resource { get; set; }
    }
}
