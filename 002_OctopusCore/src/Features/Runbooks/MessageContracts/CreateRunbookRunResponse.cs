/*
 * Response that wraps the RunbookRunResource produced when a runbook run is created.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class CreateRunbookRunResponse
    {
        protected CreateRunbookRunResponse()
        {
        }
        
        /// <summary>
        /// The public constructor is the one that supplies the Required resource.
        /// </summary>
        public CreateRunbookRunResponse(RunbookRunResource resource)
        {
            Resource = resource;
        }
        
        [Required]
        public RunbookRunResource Resource { get; set; }
    }
}
