/*
 * Wraps the collection of runbook dashboard items returned for a task-runs request. The required
 * Resources property is set by the public constructor and left unset by the protected one.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Progression.MessageContracts
{
    [MessageContract]
    public class GetRunbookProgressionTaskRunsResponse
    {
        public GetRunbookProgressionTaskRunsResponse(ResourceCollection<RunbooksDashboardItemResource> resources)
        {
            Resources = resources;
        }

        protected GetRunbookProgressionTaskRunsResponse()
        {
        }
        [Required]
        public ResourceCollection<RunbooksDashboardItemResource> Resources { get; set; }
    }
}
