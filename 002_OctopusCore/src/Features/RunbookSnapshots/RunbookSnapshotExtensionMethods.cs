using Octopus.Core.Model.Projects;
using Octopus.Git;

namespace Octopus.Core.Features.RunbookSnapshots
{
    public static class RunbookSnapshotExtensionMethods
    {
        /// <summary>
        /// Construct the correct <see cref="RunbookIdentifier"/> to look up the Runbook that
        /// this snapshot is based off.
        /// </summary>
        public static RunbookIdentifier GetRunbookIdentifier(this RunbookSnapshot runbookSnapshot)
        {
            // A snapshot with a recorded Git commit came from a Git-stored runbook, so it is
            // looked up by project, ref and runbook id. All other snapshots are looked up by
            // database id. A snapshot that has only variables in Git has a GitRef but no
            // GitCommit, so it still goes to the database path.
            if (runbookSnapshot.GitReference?.GitCommit != null)
            {
                return new RunbookGitId(
                    runbookSnapshot.ProjectId,
                    runbookSnapshot.GitReference.GitRef.ToGitRef(),
                    runbookSnapshot.RunbookId);
            }

            return new RunbookDatabaseId(runbookSnapshot.RunbookId);
        }
    }
}
