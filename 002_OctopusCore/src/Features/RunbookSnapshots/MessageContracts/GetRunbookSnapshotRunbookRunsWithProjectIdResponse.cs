/*
 * Reply to the project-scoped runbook-runs request, holding the required collection of runbook run
 * resources. Apart from its name, its shape matches GetRunbookSnapshotRunbookRunsResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class GetRunbookSnapshotRunbookRunsWithProjectIdResponse
    {
        protected GetRunbookSnapshotRunbookRunsWithProjectIdResponse() {}

        public GetRunbookSnapshotRunbookRunsWithProjectIdResponse(ResourceCollection<RunbookRunResource> runbookRuns)
        {
            RunbookRuns = runbookRuns;
        }

        [Required]
        public ResourceCollection<RunbookRunResource> RunbookRuns { get;  set; }
    }
}
