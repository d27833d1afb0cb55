/*
 * Reply to the variable refresh carrying the resulting snapshot resource. It has only the
 * resource-taking constructor and no parameterless one.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class RefreshRunbookSnapshotVariablesResponse
    {
        public RefreshRunbookSnapshotVariablesResponse(RunbookSnapshotResource resource)
        {
            Resource = resource;
        }

        [Required]
        public RunbookSnapshotResource Resource { get; set; }
    }
}
