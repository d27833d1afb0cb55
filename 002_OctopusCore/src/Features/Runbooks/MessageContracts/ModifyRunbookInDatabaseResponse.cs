/*
 * Response that returns the RunbookResource after a runbook in the database has been modified.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class ModifyRunbookInDatabaseResponse
    {
        protected ModifyRunbookInDatabaseResponse()
        {
        }

        /// <summary>
        /// The updated runbook is stored as passed.
        /// </summary>
        public ModifyRunbookInDatabaseResponse(RunbookResource resource)
        {
            Resource = resource;
        }

        [Required]
        public RunbookResource Resource { get; set; }
    }
}
