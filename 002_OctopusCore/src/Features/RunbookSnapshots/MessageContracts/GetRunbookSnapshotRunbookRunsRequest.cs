/*
 * Requests the runbook runs that belong to one runbook snapshot in a space, and is answered by
 * GetRunbookSnapshotRunbookRunsResponse. It also implements IOptionalPaginationRequest, so paging
 * is expressed through the optional Skip and Take properties.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Spaces;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class GetRunbookSnapshotRunbookRunsRequest : IRequest<
        GetRunbookSnapshotRunbookRunsRequest,
        GetRunbookSnapshotRunbookRunsResponse>,
        IOptionalPaginationRequest
    {
        protected GetRunbookSnapshotRunbookRunsRequest()
        {
        }

        public GetRunbookSnapshotRunbookRunsRequest(
            RunbookSnapshotId id,
            SpaceId spaceId)
        {
            Id = id;
            SpaceId = spaceId;
        }

        [Required]
        public RunbookSnapshotId Id { get; set; } = null!;

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        /// <summary>
        /// Nullable, so leaving Skip or Take out is distinct from sending zero. When a value is
        /// present, its pagination validator attribute checks it.
        /// </summary>
        [Optional]
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        public int? Skip { get; set; }

        [Optional]
        [PaginationTakeValidator]
        [PaginationTakeDescription]
        public int? Take { get; set; }
    }
}
