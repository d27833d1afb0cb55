/*
 * Lists runbook snapshots across a whole space. It carries no project or runbook filter: only
 * SpaceId is required, and paging through Skip and Take is optional. IRequest pairs it with
 * GetRunbookSnapshotsResponse.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;


namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class GetRunbookSnapshotsRequest : IRequest<GetRunbookSnapshotsRequest, GetRunbookSnapshotsResponse>, IRequestMessageContract, IOptionalPaginationRequest, ISpaceScoped
    {
        protected GetRunbookSnapshotsRequest() { }

        public GetRunbookSnapshotsRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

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
