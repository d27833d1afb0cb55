/*
 * Maps runbook file names and ids to OCL files in the runbooks folder. Runbook ids and runbook
 * process ids both resolve to their slug in that folder, so a runbook and a process with the same
 * slug point to one file. Ids that are not git ids throw ArgumentException.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Serialization.Ocl.Documents
{
    public static class RunbookOclFileInfo
    {
        public static string FolderName = "runbooks";

        public static OclFileInfo FromFileName(string fileName)
        {
            return new OclFileInfo(fileName, FolderName);
        }

        public static OclFileInfo FromRunbookIdentifier(RunbookIdentifier id)
        {
            if (id is not RunbookGitId gitId)
                throw new ArgumentException("Only RunbookGitId IDs are supported in OCL", nameof(id));
            return new OclFileInfo(gitId.Slug, FolderName);
        }

        public static OclFileInfo FromRunbookProcessIdentifier(RunbookProcessIdentifier id)
        {
            if (id is not RunbookProcessGitId gitId)
                throw new ArgumentException("Only RunbookProcessGitId IDs are supported in OCL", nameof(id));
            return new OclFileInfo(gitId.Slug, FolderName);
        }
    }
}
