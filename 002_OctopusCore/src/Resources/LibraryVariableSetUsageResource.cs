/*
 * Reports where a library variable set is used. Each project lists its releases and runbook
 * snapshots, and counts record how many projects, releases and snapshots the current user is not
 * allowed to see.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class LibraryVariableSetUsageResource : Resource
    {
        /// <summary>
        /// Starts with an empty project list so callers can add to it directly. It is null only if
        /// a caller later assigns null.
        /// </summary>
        public LibraryVariableSetUsageResource()
        {
            Projects = new List<LibraryVariableSetProjectUsage>();
        }

        public ICollection<LibraryVariableSetProjectUsage> Projects { get; set; }
        /// <summary>
        /// These counts stand in for items left out of Projects, so the visible entries plus a
        /// count give the total.
        /// </summary>
        public int CountOfProjectsUserCannotSee { get; set; }
        public int CountOfReleasesUserCannotSee { get; set; }
        public int CountOfRunbookSnapshotsUserCannotSee { get; set; }
    }

    public class LibraryVariableSetProjectUsage
    {
        /// <summary>
        /// Both lists start empty for the same reason, so a project with no releases or snapshots
        /// serializes empty lists.
        /// </summary>
        public LibraryVariableSetProjectUsage()
        {
            Releases = new List<LibraryVariableSetReleaseUsageEntry>();
            RunbookSnapshots = new List<LibraryVariableSetRunbookSnapshotUsageEntry>();
        }

        public string? ProjectSlug { get; set; }
        public string? ProjectName { get; set; }
        public ProjectId? ProjectId { get; set; }
        public ICollection<LibraryVariableSetRunbookSnapshotUsageEntry> RunbookSnapshots { get; set; }
        public ICollection<LibraryVariableSetReleaseUsageEntry> Releases { get; set; }
        /// <summary>
        /// Whether the project uses the set now, which is separate from usage recorded in past
        /// releases or snapshots.
        /// </summary>
        public bool IsCurrentlyBeingUsedInProject { get; set; }
    }

    public class LibraryVariableSetRunbookSnapshotUsageEntry
    {
        public string? SnapshotId { get; set; }
        public string? SnapshotName { get; set; }
    }

    public class LibraryVariableSetReleaseUsageEntry
    {
        public ReleaseId? ReleaseId { get; set; }
        public string? ReleaseVersion { get; set; }
    }
}
