/*
 * Reply message carrying a collection of runbook run resources. The protected constructor lets
 * derived or reflection-based code create an empty instance, while the public one fills the
 * required RunbookRuns.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class GetRunbookSnapshotRunbookRunsResponse
    {   
        protected GetRunbookSnapshotRunbookRunsResponse() {}

        public GetRunbookSnapshotRunbookRunsResponse(ResourceCollection<RunbookRunResource> runbookRuns)
        {
            RunbookRuns = runbookRuns;
        }

        [Required]
        public ResourceCollection<RunbookRunResource> RunbookRuns { get; set; }
    }
}
