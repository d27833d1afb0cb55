/*
 * Supplies the MigrationManifest for one project, read asynchronously through the given
 * IVirtualFileSystemOperation.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Transactions;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Git.Schema
{
    public interface IMigrationManifestProvider
    {
        Task<MigrationManifest> GetManifest(ProjectId projectId, IVirtualFileSystemOperation fileSystemOperation, CancellationToken cancellationToken);
    }
}
