namespace Octopus.Core.Git.Schema
{
    public interface IGitSchemaVersion
    {
        /// <summary>
        /// Three separate versions are kept, for the server, the project and the branch, and each
        /// is compared on its own.
        /// </summary>
        int ServerVersion { get; }
        int ProjectVersion { get; }
        int BranchVersion { get; }

        // Since migrations need to update the version, the only way to change this is to mark a migration as a "project migration", which
        // will update the project versions
        void SetVersion(int version);
    }
}
