using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Accounts.MessageContracts
{
    /// <summary>
    /// Represents a Project's VariableSet (at least where it is directly under the Project not some sub level variable)
    /// </summary>
    public class ProjectVariableSetUsage
    {
        /// <summary>
        /// Releases starts empty rather than null, so callers can add without a check, though the
        /// setter still accepts null.
        /// </summary>
        public ProjectVariableSetUsage()
        {
            Releases = new List<ReleaseUsageEntry>();
        }

        public string ProjectSlug { get; set; }
        public string ProjectName { get; set; }
        public ProjectId? ProjectId { get; set; }
        public ICollection<ReleaseUsageEntry> Releases { get; set; }
        public ICollection<RunbookSnapshotUsageEntry> RunbookSnapshots { get; set; } = new List<RunbookSnapshotUsageEntry>();


        /// <summary>
        /// Is the resource in question being Consumed by changes made to the project? Another way to phrase it is that the resource
        /// is in the Draft of the project.
        /// </summary>
        public bool IsCurrentlyBeingUsedInProject { get; set; }
    }
}
