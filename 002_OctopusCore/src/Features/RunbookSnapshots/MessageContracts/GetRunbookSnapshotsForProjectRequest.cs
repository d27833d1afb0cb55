/*
 * Lists the runbook snapshots of one project in a space. It can be narrowed by name and paged with
 * Skip and Take, and IRequest pairs it with GetRunbookSnapshotsForProjectResponse. The constructor
 * sets only the two required ids.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class GetRunbookSnapshotsForProjectRequest : IRequest<GetRunbookSnapshotsForProjectRequest, GetRunbookSnapshotsForProjectResponse>, IRequestMessageContract, IOptionalPaginationRequest, ISpaceScoped
    {
        protected GetRunbookSnapshotsForProjectRequest() { }

        public GetRunbookSnapshotsForProjectRequest(SpaceId spaceId, ProjectId projectId)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }

        /// <summary>
        /// Null means no name filter was supplied; the value is not set by the constructor.
        /// </summary>
        [Optional]
        public string? SearchByName { get; set; }
        /// <summary>
        /// Null leaves Skip unspecified; a supplied value is checked by the pagination validator
        /// attribute.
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
