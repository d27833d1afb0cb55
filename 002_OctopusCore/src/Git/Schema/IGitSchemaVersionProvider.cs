using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Transactions;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Git.Schema
{
    /// <summary>
    /// Loads schema version associated with a project and branch
    /// </summary>
    public interface IGitSchemaVersionProvider
    {
        /// <summary>
        /// This method will check the file system for the existence of any schema files to check if the project exists.
        /// </summary>
        Task<IGitSchemaVersion> LoadSchemaVersionsWithFileCheck(ProjectId projectId, IVirtualFileSystemOperation fileSystemOperation, CancellationToken cancellationToken);

        /// <summary>
        /// This method does not check the file system for the existence of any schema files, and will try and load the schema version
        /// from the file system - if the version file doesn't exist, it assumes that we are creating a new project.
        /// </summary>
        Task<IGitSchemaVersion> LoadSchemaVersions(ProjectId projectId, IVirtualFileSystemOperation fileSystemOperation, CancellationToken cancellationToken);
        /// <summary>
        /// Writes the version through the same file system operation used by the migration, so the
        /// new version is saved together with the migrated files.
        /// </summary>
        Task SetSchemaVersion(ProjectId projectId, IVirtualFileSystemOperation fileSystemOperation, IGitSchemaVersion version, CancellationToken cancellationToken);
    }
}
