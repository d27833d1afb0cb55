/*
 * Lists the snapshots of one runbook, where Id is a RunbookId rather than a snapshot id. It can
 * also be narrowed by an optional project, filtered by name and paged, and IRequest pairs it with
 * GetRunbookSnapshotsForRunbookResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class GetRunbookSnapshotsForRunbookRequest : IRequest<GetRunbookSnapshotsForRunbookRequest, GetRunbookSnapshotsForRunbookResponse>, IRequestMessageContract, IOptionalPaginationRequest, ISpaceScoped
    {
        protected GetRunbookSnapshotsForRunbookRequest() { }

        public GetRunbookSnapshotsForRunbookRequest(SpaceId spaceId, RunbookId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public RunbookId Id { get; set; }

        /// <summary>
        /// The constructor does not set it, so it stays null unless a caller assigns it.
        /// </summary>
        [Optional]
        public ProjectId? ProjectId { get; set; }

        /// <summary>
        /// Null means no name filter; the constructor leaves it unset, as it does Skip and Take.
        /// </summary>
        [Optional]
        public string? SearchByName { get; set; }
        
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
