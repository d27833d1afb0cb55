/*
 * Reply holding the runbook's snapshots as a required resource collection. It pairs with
 * GetRunbookSnapshotsForRunbookRequest and has a protected constructor for argument-free creation.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class GetRunbookSnapshotsForRunbookResponse
    {
        protected GetRunbookSnapshotsForRunbookResponse()
        {
        }

        public GetRunbookSnapshotsForRunbookResponse(ResourceCollection<RunbookSnapshotResource> runbookSnapshots)
        {
            RunbookSnapshots = runbookSnapshots;
        }

        [Required]
        public ResourceCollection<RunbookSnapshotResource> RunbookSnapshots { get; set; }
    }
}
