using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.Schema
{
    /// <summary>
    /// Brings a project stored in Git up to the current schema. The changes go through the given
    /// file system operation, and nothing is committed here.
    /// </summary>
    public interface IGitSchemaMigrator
    {
        // This is intended for migrations during normal operation. They are different from the initialization migrations in that
        // they do not assume that the project is completely empty. In particular, the project might already exist, or might have
        // been pre-populated because of a branch migration.
        Task Migrate(ProjectId projectId, SpaceId spaceId, GitPersistenceSettings persistenceSettings, GitRef gitRef, IVirtualFileSystemOperation fileSystemOperation, bool newProject, CancellationToken cancellationToken);
    }
}
