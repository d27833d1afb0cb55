/*
 * Wraps the RunbookResource returned after a Git-stored runbook is modified. The protected
 * constructor lets binders create it empty and then set Resource through its setter.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class ModifyRunbookInGitResponse
    {
        protected ModifyRunbookInGitResponse() { } //For auto binding

        public ModifyRunbookInGitResponse(RunbookResource resource)
        {
            Resource = resource;
        }

        [Required]
        public RunbookResource Resource { get; set; }
    }
}
