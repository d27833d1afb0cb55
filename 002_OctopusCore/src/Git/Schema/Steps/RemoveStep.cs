/*
 * Migration step that deletes its FileName from the migration's virtual file system. It checks for
 * cancellation before the delete starts, and subclasses may override Execute.
 */
using System.Threading.Tasks;
using System.Threading;
using Octopus.Core.Git.Transactions;

namespace Octopus.Core.Git.Schema.Steps;

public abstract class RemoveStep : IMigrationStep
{
    protected RemoveStep(string fileName) => FileName = fileName;

    public string FileName { get; }

    public virtual async Task Execute(MigrationContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await context.FileSystemOperation.DeleteFile(FileName, cancellationToken);
    }
}
