/*
 * Reply to GetRunbookSnapshotForProjectByNameRequest, carrying the matched snapshot as a required
 * RunbookSnapshotResource. The resource is set by the public constructor or, after the
 * parameterless one, through its setter.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class GetRunbookSnapshotForProjectByNameResponse
    {
        protected GetRunbookSnapshotForProjectByNameResponse()
        {
        }

        public GetRunbookSnapshotForProjectByNameResponse(
            RunbookSnapshotResource runbookSnapshot
        )
        {
            RunbookSnapshot = runbookSnapshot;
        }

        [Required]
        public RunbookSnapshotResource RunbookSnapshot { get; set; } = null!;
    }
}
