/*
 * Asks for the runbook runs of one runbook snapshot, identified by snapshot, project and space
 * ids. Skip and Take can optionally page the results. The IRequest type arguments tie it to
 * GetRunbookSnapshotRunbookRunsWithProjectIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class GetRunbookSnapshotRunbookRunsWithProjectIdRequest : IRequest<GetRunbookSnapshotRunbookRunsWithProjectIdRequest, GetRunbookSnapshotRunbookRunsWithProjectIdResponse>,
        IRequestMessageContract,
        IOptionalPaginationRequest,
        ISpaceScoped
    {
        protected GetRunbookSnapshotRunbookRunsWithProjectIdRequest() { }
        /// <summary>
        /// Sets only the three required ids; Skip and Take stay null unless assigned separately.
        /// </summary>
        public GetRunbookSnapshotRunbookRunsWithProjectIdRequest(RunbookSnapshotId id, ProjectId projectId, SpaceId spaceId)
        {
            Id = id;
            ProjectId = projectId;
            SpaceId = spaceId;
        }

        [Required]
        public RunbookSnapshotId Id { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Null means no skip was supplied. When a value is given, the attached pagination
        /// validator checks it.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        /// <summary>
        /// Null means no page size was supplied. When a value is given, the attached pagination
        /// validator checks it.
        /// </summary>
        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }
}
