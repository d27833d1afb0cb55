/*
 * Adapts an IMigrationStep so that its subclass works on the whole virtual file-system operation
 * rather than on one named file. FileName is therefore always empty.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Transactions;

namespace Octopus.Core.Git.Schema.Steps;

public abstract class OclSerializerMigrationStep : IMigrationStep
{
    public abstract Task Execute(IVirtualFileSystemOperation fileSystemOperation, CancellationToken cancellationToken);

    public string FileName => string.Empty;

    public async Task Execute(MigrationContext context, CancellationToken cancellationToken)
    {
        await Execute(context.FileSystemOperation, cancellationToken);
    }
}
