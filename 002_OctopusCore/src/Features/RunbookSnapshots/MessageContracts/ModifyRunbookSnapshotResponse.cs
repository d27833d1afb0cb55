/*
 * Reply to ModifyRunbookSnapshotCommand carrying the updated snapshot resource. It has no
 * parameterless constructor, so the resource must always be supplied.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class ModifyRunbookSnapshotResponse
    {
        public ModifyRunbookSnapshotResponse(RunbookSnapshotResource resource)
        {
            Resource = resource;
        }

        [Required]
        public RunbookSnapshotResource Resource { get; set; }
    }
}
