/*
 * Holds three schema version numbers: the highest the server's migrations support, the highest a
 * project has reached, and the one recorded on a branch. The constructor rejects a project or
 * branch version above the server version, and SetVersion only ever raises the project and branch
 * values, so neither can pass the server afterwards.
 */
using Octopus.Core.Git.Schema.Exceptions;

namespace Octopus.Core.Git.Schema
{
    public class GitSchemaVersion : IGitSchemaVersion
    {
        public GitSchemaVersion(int serverVersion, int projectVersion, int branchVersion)
        {
            EnsureGitSchemaVersionIsValid(serverVersion, projectVersion, branchVersion);

            ServerVersion = serverVersion;
            ProjectVersion = projectVersion;
            BranchVersion = branchVersion;
        }

        public int ServerVersion { get; private set; }
        public int ProjectVersion { get; private set; }
        public int BranchVersion { get; private set; }

        /// <summary>
        /// Raises project and branch to version where they are lower and never lowers them; e.g.
        /// server 5, project 3, branch 4, SetVersion(4) gives project 4 and branch 4.
        /// </summary>
        public void SetVersion(int version)
        {
            if (version > ServerVersion)
                throw new GitSchemaException([ "Version cannot be higher than the server version." ]);

            if (version > ProjectVersion)
                ProjectVersion = version;

            if (version > BranchVersion)
                BranchVersion = version;
        }

        public void EnsureGitSchemaVersionIsValid(int serverVersion, int projectVersion,
            int branchVersion)
        {
            // Branch is checked before project, so when both exceed the server it is the branch
            // message that is thrown.
            ValidateSchemaVersion(serverVersion, branchVersion,
                "This repository directory contains a later version of the Git Schema than CalvaDor recognises.");

            ValidateSchemaVersion(serverVersion, projectVersion,
                "This project has previously migrated to a later version of the Git Schema than CalvaDor recognises.");
        }

        static void ValidateSchemaVersion(int serverSchemaVersion, int? foundSchemaVersion, string message)
        {
            if (foundSchemaVersion > serverSchemaVersion)
                throw new GitSchemaException([$"{message} - " +
                                               $"Supported: {serverSchemaVersion} - " +
                                               $"Returned: {foundSchemaVersion}"]);
        }
    }
}
