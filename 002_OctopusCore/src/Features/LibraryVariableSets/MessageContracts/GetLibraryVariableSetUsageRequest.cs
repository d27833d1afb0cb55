/*
 * Defines a request asking where a library variable set is used within a space, and a response
 * listing usage per project alongside counts of projects, releases and runbook snapshots the
 * caller cannot see. Each project entry is a record holding the project's id, slug and name, the
 * releases and runbook snapshots that reference the set, and whether the project uses it now.
 * Visible entries and hidden counts are kept apart, so a client can report hidden usage without
 * naming it.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Variables;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.LibraryVariableSets.MessageContracts
{
    [MessageContract]
    public class GetLibraryVariableSetUsageRequest : IRequest<GetLibraryVariableSetUsageRequest, GetLibraryVariableSetUsageResponse>
    {
        protected GetLibraryVariableSetUsageRequest()
        {
        }

        /// <summary>
        /// Takes the space before the id, the opposite order to GetLibraryVariableSetByIdRequest's
        /// constructor.
        /// </summary>
        public GetLibraryVariableSetUsageRequest(SpaceId spaceId, LibraryVariableSetId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public LibraryVariableSetId Id { get; set; }
    }

    [MessageContract]
    public class GetLibraryVariableSetUsageResponse
    {
        protected GetLibraryVariableSetUsageResponse()
        {
        }

        /// <summary>
        /// The three counts are plain ints with no range check here; zero means nothing of that
        /// kind is hidden.
        /// </summary>
        public GetLibraryVariableSetUsageResponse(LibraryVariableSetProjectUsage[] projects, int countOfProjectsUserCannotSee, int countOfReleasesUserCannotSee, int countOfRunbookSnapshotsUserCannotSee)
        {
            Projects = projects;
            CountOfProjectsUserCannotSee = countOfProjectsUserCannotSee;
            CountOfReleasesUserCannotSee = countOfReleasesUserCannotSee;
            CountOfRunbookSnapshotsUserCannotSee = countOfRunbookSnapshotsUserCannotSee;
        }

        [Required]
        public LibraryVariableSetProjectUsage[] Projects { get; set; }
        [Required]
        public int CountOfProjectsUserCannotSee { get; set; }
        [Required]
        public int CountOfReleasesUserCannotSee { get; set; }
        [Required]
        public int CountOfRunbookSnapshotsUserCannotSee { get; set; }
    }

    public record LibraryVariableSetProjectUsage(ProjectId ProjectId,
                                                 string ProjectSlug,
                                                 string ProjectName,
                                                 LibraryVariableSetReleaseUsageEntry[] Releases,
                                                 LibraryVariableSetRunbookSnapshotUsageEntry[] RunbookSnapshots,
                                                 bool IsCurrentlyBeingUsedInProject);

    /// <summary>
    /// Holds a release id together with its version text.
    /// </summary>
    public record LibraryVariableSetReleaseUsageEntry(ReleaseId ReleaseId,
                                                      string ReleaseVersion);
}
