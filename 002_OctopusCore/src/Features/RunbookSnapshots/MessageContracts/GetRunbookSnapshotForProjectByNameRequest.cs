/*
 * Looks up one runbook snapshot within a project of a space, and is answered by
 * GetRunbookSnapshotForProjectByNameResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class GetRunbookSnapshotForProjectByNameRequest : IRequest<GetRunbookSnapshotForProjectByNameRequest,
        GetRunbookSnapshotForProjectByNameResponse>
    {
        protected GetRunbookSnapshotForProjectByNameRequest()
        {
        }

        /// <summary>
        /// The lookup string comes between the space and the project in the parameter list, so
        /// positional callers must keep that order.
        /// </summary>
        public GetRunbookSnapshotForProjectByNameRequest(
            SpaceId spaceId,
            string idOrName,
            ProjectId projectId
        )
        {
            SpaceId = spaceId;
            IdOrName = idOrName;
            ProjectId = projectId;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        /// <summary>
        /// One required string with no format check in this contract; whatever value the caller
        /// sends is carried through unchanged.
        /// </summary>
        [Required]
        public string IdOrName { get; set; } = null!;

        [Required]
        public ProjectId ProjectId { get; set; } = null!;
    }
}
