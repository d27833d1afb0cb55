/*
 * Reply to CreateRunbookSnapshotCommand, wrapping the created snapshot as a
 * RunbookSnapshotResource. Its only constructor takes the resource, so the resource must be
 * supplied whenever an instance is built.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class CreateRunbookSnapshotResponse
    {
        public CreateRunbookSnapshotResponse(RunbookSnapshotResource resource)
        {
            Resource = resource;
        }

        [Required]
        public RunbookSnapshotResource Resource { get; set; } = null!;
    }
}
